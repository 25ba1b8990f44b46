/*
 * Sets up and starts the WPF application on Caliburn.Micro. The constructor starts install
 * validation in the background and builds the encrypted settings storage, the HTTP diagnostic
 * logging and the auth manager. It then calls Initialize, which reaches Configure, where a MEF
 * container is built that the GetInstance, GetAllInstances and BuildUp overrides resolve from.
 * OnStartup signs the user in, either through an API-key deep link or through the login window
 * with an update check, and composes user, tenant and ArcFM service objects into the container in
 * two batches. It then waits on validation and starts the modules, the deep-link pipe and the
 * shell window. Logout, an invalid tenant or an applied update restart the app with the saved
 * startup arguments.
 */
using System.Collections.Generic;
using System;
using System.Windows;
using System.Windows.Threading;
using System.IO;
using System.Linq;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using System.Net.Http;
using System.Security.Cryptography;
using Akavache;
using Akavache.Sqlite3;
using Caliburn.Micro;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Nito.Mvvm;
using SQLitePCL;
using PelsaVik.Client.Auth;
using PelsaVik.Client.Auth.Contracts;
using PelsaVik.Client.DeepLinking;
using PelsaVik.Desktop.Common;
using PelsaVik.Desktop.Common.DeepLinking;
using PelsaVik.Desktop.Common.Interfaces;
using PelsaVik.Desktop.Common.Services;
using PelsaVik.Desktop.Common.Services.Implementation;
using PelsaVik.Desktop.Common.ViewModels;
using PelsaVik.Desktop.Common.ViewModels.Notifications;
using PelsaVik.Desktop.Update;
using PelsaVik.KvStorage.SDK;
using PelsaVik.Metrics.Application;
using PelsaVik.Services.Common.SDK;
using Serilog;
using PelsaVik.Client.Common;
using PelsaVik.Client.Common.Notifications;
using IShell = PelsaVik.Desktop.Common.Interfaces.IShell;
using PelsaVik.ArcFMConnectivityEvaluator.Contracts;
using PelsaVik.ArcFMConnectivityEvaluator.Services;
using PelsaVik.ArcFMConnectivityEvaluator.ViewModels;
using PelsaVik.ArcFMConnectivityEvaluator.Services.TenantOperations;
using PelsaVik.ArcFMConnectivityEvaluator.Modules;
using PelsaVik.Services.Common.Extensions;
using PelsaVik.Services.Common.ResourceObjects;
using PelsaVik.Services.Common.Security;
using PelsaVik.Services.Tenancy.Contracts;
using PelsaVik.Services.Tenancy.SDK;
using TenancyDeploymentEnvironment = PelsaVik.Services.Tenancy.SDK.DeploymentEnvironment;

namespace PelsaVik.ArcFMConnectivityEvaluator
{
	public class Bootstrapper : BootstrapperBase, IDisposable
	{
		/// <summary>
		/// Shared by the whole process and passed to install validation; the persistence channel is
		/// set up when the class is first used.
		/// </summary>
		internal static TelemetryClient Client = new TelemetryClient(new Microsoft.ApplicationInsights.Extensibility.TelemetryConfiguration(ApplicationInsightsApiKey.GetApiKey(), new PersistenceChannel()));
		internal CompositionContainer _container;
		private readonly IAuthenticationSettingsStorage _settingsStorage;
		private readonly DeepLinkProvider<DeepLinkArgs> _deepLinkProvider;
		private readonly AuthManager _authManager;
		private ApplicationReady _applicationReady;
		private StartupEventArgs _priorStartupEventArgs;
		private volatile bool _checkingForUpdates;
		private readonly DiagnosticLoggingHandlerFactory _diagnosticsLoggingHandlerFactory;
		/// <summary>
		/// Started in the constructor and awaited only in OnStartup, so validation runs while the
		/// user logs in.
		/// </summary>
		private readonly Task _validation;

		public Bootstrapper(Dispatcher dispatcher, DeepLinkProvider<DeepLinkArgs> deepLinkProvider) : this(dispatcher, deepLinkProvider, null)
		{

		}

		public Bootstrapper(Dispatcher dispatcher, DeepLinkProvider<DeepLinkArgs> deepLinkProvider, IAuthenticationSettingsStorage storage)
			: base(true)
		{
			_deepLinkProvider = deepLinkProvider;
			//start validation
			_validation = ApplicationValidation.ValidateInstall(Client);

			// Registers the Akavache SQLite backend under the app name and initializes the native
			// SQLite bindings before any BlobCache property below is read.
			Akavache.Sqlite3.Registrations.Start("PelsaVik.ArcFMConnectivityEvaluator", () => Batteries_V2.Init());

			// The directory must exist before secret.db is opened inside it on the next line.
			Directory.CreateDirectory(Path.Combine(new SimpleFilesystemProvider().GetDefaultSecretCacheDirectory()));

			// A null storage argument falls back to a SQLite blob cache encrypted per Windows user
			// through ProtectedDataEncryptionProvider.
			_settingsStorage = storage ?? new AuthenticationSettingsStorage(new SQLiteEncryptedBlobCache(Path.Combine(new SimpleFilesystemProvider().GetDefaultSecretCacheDirectory(), "secret.db"), new ProtectedDataEncryptionProvider(), BlobCache.TaskpoolScheduler), BlobCache.UserAccount);

			var sessionId = Guid.NewGuid();
			// A missing or unparsable setting leaves the flag false, because TryParse outputs
			// false on failure.
			bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["LogRequestContents"], out bool logRequests);
			bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["LogRequestsLocally"], out bool logLocally);
			bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["LogRequestsRemotely"], out bool logRemotely);

			_diagnosticsLoggingHandlerFactory = new DiagnosticLoggingHandlerFactory(new DiagnosticLoggingHandlerConfiguration
			{
				SessionId = sessionId,
				LogContent = logRequests,
				LogRemotely = logRemotely,
				LogLocally = logLocally,
				OnDebug = message => Log.Debug(message),
				OnError = (message, error) => Log.Error(error, message)
			});
			
			// Registers a delegate rather than one handler, so every call to it creates a new
			// diagnostic handler from the shared factory.
			ServiceClientBase.AddDefaultPreHandler(() => _diagnosticsLoggingHandlerFactory.Create());

			var userScopeEvaluator = new UserScopeEvaluator("Application:ACETool");
			// Passes the same sessionId as the logging configuration, which ties this session's
			// auth traffic and request logs together.
			_authManager = new AuthManager("ArcFM Connectivity Evaluator (OIDC)", new[] { ServiceResourceNames.Web.Access }, _settingsStorage, userScopeEvaluator, new Client.Auth.Desktop.WpfAuth0ClientFactory(), null, _diagnosticsLoggingHandlerFactory.Create(), sessionId);

			// Initialize leads into Configure and BindServices, which export _settingsStorage,
			// _authManager, _deepLinkProvider and the logging factory, so all of these must be
			// assigned before this call.
			Initialize();

			AppContext.SetSwitch("Switch.System.IdentityModel.DisableMultipleDNSEntriesInSANCertificate", true);
		}


		protected override void Configure()
		{
			var catalog = new AssemblyCatalog(GetType().Assembly);
			var aggregate = new AggregateCatalog { Catalogs = { catalog } };
			var compositionProvider = new CatalogExportProvider(aggregate);
			_container = new CompositionContainer(compositionProvider);
			// Makes catalog parts resolve their imports through the container, so they can also
			// import the values added by composition batches.
			compositionProvider.SourceProvider = _container;
			var batch = new CompositionBatch();
			BindServices(batch);
			batch.AddExportedValue(compositionProvider);
			_container.Compose(batch);
			base.Configure();
		}

		private void BindServices(CompositionBatch batch)
		{
			// Kept in a field so OnStartup can signal readiness once the shell is shown.
			_applicationReady = new ApplicationReady();

			batch.AddExportedValue(_diagnosticsLoggingHandlerFactory);
			batch.AddExportedValue<IApplicationReady>(_applicationReady);
			batch.AddExportedValue<IWindowManager>(new WindowManager());
			batch.AddExportedValue(_settingsStorage);
			batch.AddExportedValue<IAuthManager>(_authManager);
			batch.AddExportedValue<IEventAggregator>(new EventAggregator());
			batch.AddExportedValue(BlobCache.Secure);
			batch.AddExportedValue(BlobCache.UserAccount);
			batch.AddExportedValue<IDeepLinkProvider<DeepLinkArgs>>(_deepLinkProvider);
		}

		/// <summary>
		/// A non-empty key overrides the type's contract name. For example, (typeof(IShell), null)
		/// looks up IShell's contract name and returns the first export. No match throws, but a
		/// null type together with an empty key returns null.
		/// </summary>
		protected override object GetInstance(Type service, string key)
		{
			if (string.IsNullOrEmpty(key) && service == null)
			{
				return null;
			}

			var contractName = string.IsNullOrEmpty(key) ? AttributedModelServices.GetContractName(service) : key;
			var exports = _container.GetExportedValues<object>(contractName).ToList();

			if (exports.Any())
			{
				return exports.First();
			}

			throw new Exception($"Could not locate any instances of contract {contractName}.");
		}

		protected override IEnumerable<object> GetAllInstances(Type service)
		{
			return _container.GetExportedValues<object>(AttributedModelServices.GetContractName(service));
		}

		protected override void BuildUp(object instance)
		{
			AttributedModelServices.SatisfyImportsOnce(_container, instance);
		}

		/// <summary>
		/// Being async void, it hands control back to its caller at the first await, and the rest
		/// of startup continues on the dispatcher.
		/// </summary>
		protected override async void OnStartup(object sender, StartupEventArgs e)
		{
			// This is kept for restarts triggered by a logout or an update, which can come before
			// the main window.
			_priorStartupEventArgs = e;

			//Register the arcfmconnectivityevaluator:// URL in the Registry if it doesn't exist
			UriSchemeRegister.CheckAndUpdateRegistry("arcfmconnectivityevaluator");

			var batch = new CompositionBatch();
			// Runs only when the deep link sets the dev flag explicitly. Any stored URI other than
			// production counts as dev. For example, flag true with the production URI stored
			// gives true != false, so the dev URI is saved.
			if (_deepLinkProvider.DeepLinkRequested && _deepLinkProvider.DeepLinkArgs.UseDevTenancyService != null)
			{
				bool deepLinkUsesDevTenancyService = await _settingsStorage.GetTenancyServiceUri() != "https://tenancy.platform.example";
				if (_deepLinkProvider.DeepLinkArgs.UseDevTenancyService != deepLinkUsesDevTenancyService)
				{
					await _settingsStorage.SetTenancyServiceUri(_deepLinkProvider.DeepLinkArgs.UseDevTenancyService.Value ? "https://tenancy-dev.platform.example" : "https://tenancy.platform.example");
				}
			}

			LoginWindowViewModel login = null;
			IUserInfoProvider userInfoProvider;
			// A deep link with all three API-key fields filled in signs in without a window, which
			// skips both the login UI and the update check.
			if (_deepLinkProvider.DeepLinkRequested &&
				!string.IsNullOrWhiteSpace(_deepLinkProvider.DeepLinkArgs.ApiKeyClientId) &&
				!string.IsNullOrWhiteSpace(_deepLinkProvider.DeepLinkArgs.ApiKeyClientSecret) &&
				!string.IsNullOrWhiteSpace(_deepLinkProvider.DeepLinkArgs.ApiKeyTenantId))
			{
				var apiKeyClientId = _deepLinkProvider.DeepLinkArgs.ApiKeyClientId;
				var apiKeyClientSecret = _deepLinkProvider.DeepLinkArgs.ApiKeyClientSecret;
				var apiKeyTenant = _deepLinkProvider.DeepLinkArgs.ApiKeyTenantId;
				var provider = new ApiKeyUserInfoProvider(
					apiKeyClientId,
					apiKeyClientSecret,
					apiKeyTenant,
					_settingsStorage,
					_deepLinkProvider.DeepLinkArgs.UseDevTenancyService ?? false,
					_authManager.SessionId,
					_deepLinkProvider.DeepLinkArgs.OutputFolder);
				await provider.LoginAsync();
				userInfoProvider = provider;
			}
			else
			{
				//show the login window and get them logged in as well as a user info result from login
				login = await ShowLogin();
				//check for app updates and display progress in login window and restart if applied
				await CheckForAndInstallUpdates(login);

				// Runs only after the update check, because an applied update restarts the app
				// before login finishes.
				userInfoProvider = await login.LoginAsync();
				await login.ShowLoadingProgress();

				// In this path the login view model acts as the IProductionStatus that is resolved
				// after the compose below.
				batch.AddExportedValue<IProductionStatus>(login); //add the production status provider to the composition container.
			}


			var userAuthenticator = new UserAuthenticator(userInfoProvider, userInfoProvider.User.TenantInfo.RequiredServiceResource(ServiceNames.Tenancy));

			// One handler is shared by the tenant info provider and ArcFM services; it sends
			// Windows default credentials and accepts gzip or deflate.
			var httpMessageHandler = new HttpClientHandler
			{
				UseDefaultCredentials = true,
				AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
			};

			batch.AddExportedValue(userInfoProvider);
			batch.AddExportedValue(e);
			// This first compose must happen before IoC.Get below, because that lookup may need
			// the exports added here.
			_container.Compose(batch);

			var productionStatus = IoC.Get<IProductionStatus>();

			ITenantInfoProvider tenantInfoProvider;
			try
			{ // components load before start-up code can execute, so we need to catch for exceptions on invalid tenant
				// The "pelsavik" tenant uses the multi-tenant provider through the authenticator,
				// and every other tenant builds from the user's Tenants list. In both cases
				// IsProduction chooses the environment.
				if (userInfoProvider.User.TenantInfo.TenantId == "pelsavik")
				{
					tenantInfoProvider = new ClientMultiTenantTenantInfoProvider(
						productionStatus.IsProduction ? TenancyDeploymentEnvironment.Production : TenancyDeploymentEnvironment.Development, //this changes based on if we are in prod or nonprod
						userAuthenticator,
						httpMessageHandler);

				}
				else
				{
					tenantInfoProvider = new ClientManyTenantTenantInfoProvider(
						productionStatus.IsProduction ? TenancyDeploymentEnvironment.Production : TenancyDeploymentEnvironment.Development,
						userInfoProvider.User.Tenants,
						httpMessageHandler);
				}
			}
			catch (Exception)
			{
				// On a bad tenant the user is signed out and OnLogout restarts the app, so the
				// rest of startup is skipped.
				await userInfoProvider.LogoutAsync();
				OnLogout(null, null);
				return;
			}

			var arcFmServices = new ArcFmServices(new ArcFmServicesConfig(
					userAuthenticator,
					tenantInfoProvider,
					httpMessageHandler)
				{ });

			// A fresh batch holds what depends on the resolved tenant and production status.
			batch = new CompositionBatch();

			batch.AddExportedValue(tenantInfoProvider);
			batch.AddExportedValue(arcFmServices);
			_container.Compose(batch);

			// Subscribed only after tenant setup succeeds, so any later logout restarts the app.
			userInfoProvider.LoggedOut += OnLogout;

			bool installIsValid;
			try
			{//wait for validation to complete before entering the ui
				// A throw while validating counts the install as invalid, just like a false
				// IsValid.
				await _validation;
				installIsValid = ApplicationValidation.IsValid;
			}
			catch (Exception validationError)
			{
				Log.Error(validationError.Message);
				installIsValid = false;
			}

			// An invalid install shows a message and shuts down before any module or window
			// starts.
			if (!installIsValid)
			{
				Log.Error("Validation Failed");
				MessageBox.Show(Properties.Resources.SignatureValidationFailed);
				System.Windows.Application.Current.Shutdown();
				return;
			}

			IModuleManager moduleManager = IoC.Get<IModuleManager>();
			// Modules get OnStartup and then Setup, in that order, before the deep-link pipe and
			// shell start.
			await moduleManager.OnStartup(e);
			moduleManager.Setup();

			//starting up deep link handling
			DeepLinkNamedPipeFactory.StartNamedPipe(IoC.Get<DeepLinkProcessorModule>(), App.PipeName);

			//start the main window
			await StartUpMainView(e);

			// Signalled after the shell is shown. The login window is closed only then, and in the
			// API-key path login is null, so both calls do nothing.
			_applicationReady.OnApplicationReady();

			login?.HideLoadingProgress();
			login?.Close();
		}

		/// <summary>
		/// A background loop polls IsUpdating every 500 ms and shows the update-found label on the
		/// login window. The loop stops once the flag is cleared after the check. The metric
		/// records UpdateFound and whether the check succeeded. An applied update shows the
		/// restarting label, waits two seconds and restarts with the saved startup arguments.
		/// </summary>
		private async Task CheckForAndInstallUpdates(LoginWindowViewModel login)
		{
			IAppUpdate appUpdate = IoC.Get<IAppUpdate>();

			// The flag is volatile because the pool-thread loop below reads it while this method
			// clears it.
			_checkingForUpdates = true;

			_ = Task.Run(async () =>
			{
				while (_checkingForUpdates)
				{
					if (appUpdate.IsUpdating)
					{
						// The login window is a UI object, so progress updates are marshalled onto
						// the application dispatcher.
						System.Windows.Application.Current
							.Dispatcher
							.Invoke(async () =>
							{
								await login.ShowLoadingProgress(Properties.Resources.UpdateFound_Label);
							});
					}

					await Task.Delay(500);
				}
			});

			using (var timer = new MetricTimer("CheckForAppUpdate"))
			{
				var successful = true;

				try
				{
					await appUpdate.CheckStatusAndUpdate();
				}
				catch (Exception e)
				{
					timer.Properties.Add("ExceptionMessage", e.Message);

					successful = false;

					IoC.Get<INotificationService>()?.AddMessage(new InfoNotificationViewModel(
						Properties.Resources.ErrorCheckingForAppUpdate,
						NotificationType.Error),
					showToast: true);
				}

				timer.Properties.Add("UpdateFound", appUpdate.UpdateHasBeenApplied.ToString());
				// Counted as successful only when the call did not throw and appUpdate reports no
				// LastException.
				timer.Properties.Add("Successful", (appUpdate.LastException == null && successful).ToString());
			}

			_checkingForUpdates = false;

			if (appUpdate.UpdateHasBeenApplied)
			{
				await login.ShowLoadingProgress(Properties.Resources.UpdateAppliedRestarting_Label);
				await Task.Delay(2000);

				IoC.Get<IRestarter>().ShutdownAndRestartApplication(_priorStartupEventArgs);
			}
		}

		private async Task StartUpMainView(StartupEventArgs e)
		{
			await DisplayRootViewForAsync<IShell>();
		}


		/// <summary>
		/// Gives Caliburn the assemblies it searches for views and view models; Distinct drops any
		/// assembly listed twice.
		/// </summary>
		protected override IEnumerable<System.Reflection.Assembly> SelectAssemblies()
		{
			return new List<System.Reflection.Assembly>
			{
				System.Reflection.Assembly.GetExecutingAssembly(),
				typeof(AuthManager).Assembly,
				typeof(TextHeaderViewModel).Assembly,
				typeof(Client.Auth.Desktop.ViewModels.LoginViewModel).Assembly
			}.Distinct();
		}

		/// <summary>
		/// Resets the shared login view model and waits for its Initialized task before showing it.
		/// It returns the view model while the window stays open.
		/// </summary>
		private static async Task<LoginWindowViewModel> ShowLogin()
		{
			var login = IoC.Get<LoginWindowViewModel>();
			login.Reset();

			await login.Initialized;
			await IoC.Get<IWindowManager>().ShowWindowAsync(login);

			return login;
		}

		/// <summary>
		/// Dispose of our CompositionContainer.
		/// </summary>
		public void Dispose()
		{
			_container?.Dispose();
		}

		/// <summary>
		/// Also called directly with null arguments from OnStartup; in every case it restarts with
		/// the first startup arguments.
		/// </summary>
		private void OnLogout(object sender, EventArgs e)
		{
			IoC.Get<IRestarter>().ShutdownAndRestartApplication(_priorStartupEventArgs);
		}
	}

	public static class Constants
	{
		public static IEnumerable<string> AppInsightsUrls = new[] { "https://dc.services.visualstudio.com" };
	}
}
