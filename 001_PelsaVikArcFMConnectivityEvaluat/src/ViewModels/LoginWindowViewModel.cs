/*
 * Backs the login window: it wraps a LoginViewModel, exposes the texts and flags the view binds
 * to, and hands the signed-in user to callers through a TaskCompletionSource. A caller first calls
 * Reset and then awaits LoginAsync. That task completes when the auth manager raises LoggedIn, or
 * when LoginWithNoUser fetches the public tenant and builds a NoUserUserInfoProvider. When the
 * inner view model's Error changes, a probe over HTTP picks a more specific message. Switching the
 * tenancy service saves its URL and restarts the application, and closing the window ends the
 * application unless Close was used.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Akavache;
using Auth0.AuthenticationApi.Models;
using Caliburn.Micro;
using Newtonsoft.Json.Linq;
using Nito.Mvvm;
using PelsaVik.Client.Auth;
using PelsaVik.Client.Auth.Contracts;
using PelsaVik.Client.Auth.Desktop.ViewModels;
using PelsaVik.Desktop.Common.Composition;
using PelsaVik.Desktop.Common.Interfaces;
using PelsaVik.Metrics.Application;
using PelsaVik.Services.Common.SDK;
using PelsaVik.Services.Common.SDK.Extensions;
using PelsaVik.Services.Tenancy.SDK;
using PelsaVik.Services.Tenancy.SDK.Authentication;
using PelsaVik.ArcFMConnectivityEvaluator.Properties;
using PelsaVik.ArcFMConnectivityEvaluator.Services;


namespace PelsaVik.ArcFMConnectivityEvaluator.ViewModels
{
    /// <summary>
    /// Exported under two contracts with NonShared creation, so each import of either contract gets
    /// its own instance.
    /// </summary>
    [Export(typeof(LoginWindowViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(IProductionStatus))]
    public sealed class LoginWindowViewModel : Screen, IProductionStatus
    {
        private readonly IAuthManager _authManager;
        private readonly IAuthenticationSettingsStorage _authSettingsStorage;
        private readonly IProductInformation _productInformation;
        private readonly IBlobCache _blobCache;
        private readonly IRestarter _restarter;
        private readonly DiagnosticLoggingHandlerFactory _diagnosticLoggingHandlerFactory;

        private LoginViewModel _loginViewModel;
        /// <summary>
        /// Stays true while the user closes the window themselves, so the application exits; Close
        /// clears it and Reset sets it again.
        /// </summary>
        private bool _performShutdown = true;
        private bool _showTenancyServiceSelector;
        private bool _useDevTenancyService;
        /// <summary>
        /// Created only by Reset. LoginAsync refuses to run while this is null, and both LoggedIn
        /// and LoginWithNoUser complete it, so Reset must come before each login.
        /// </summary>
        private TaskCompletionSource<IUserInfoProvider> _loginCompletion;
        private bool _showPluginProgress;
        private string _pluginProgressText;
        private string _additionalErrorText;
        private bool _showAdditionalErrorText;
        /// <summary>
        /// Cache key for a bool recording that the first-use progress text has already been shown
        /// once.
        /// </summary>
        private const string FirstUseKey = "FirstUse";

        [ImportingConstructor]
        public LoginWindowViewModel(IAuthManager authManager, IAuthenticationSettingsStorage authSettingsStorage,
            IProductInformation productInformation,
            IBlobCache blobCache,
            IRestarter restarter,
            DiagnosticLoggingHandlerFactory diagnosticLoggingHandlerFactory
        )
        {
            _authManager = authManager;
            _authSettingsStorage = authSettingsStorage;
            _productInformation = productInformation;
            _diagnosticLoggingHandlerFactory = diagnosticLoggingHandlerFactory;
            _blobCache = blobCache;
            _restarter = restarter;
            DisplayName = string.Empty;

            LoginViewModel = new LoginViewModel(authManager, authSettingsStorage);
            // This is a weak subscription, so LoginViewModel's event does not hold this instance
            // alive. OnLoginViewModelPropertyChanged relays its Error, OrganizationName and loading
            // changes.
            WeakEventManager<LoginViewModel, PropertyChangedEventArgs>.AddHandler(LoginViewModel, "PropertyChanged", OnLoginViewModelPropertyChanged);

            var version = Assembly.GetEntryAssembly().GetName().Version;
            // For example, an entry assembly version of 4.1.7.1203 shows as 4.1.7.
            Version = $"{version.Major}.{version.Minor}.{version.Build}"; // don't include the revision number

            // Completes the pending login with the user provider the auth manager reports.
            _authManager.LoggedIn += LoggedIn;

            NotifyTask.Create(InitializeForm);
            // Callers can await this to know the dev or production flags have been read from
            // settings.
            Initialized = NotifyTask.Create(InitializeForm).Task;
        }

        public LoginViewModel LoginViewModel
        {
            get => _loginViewModel;
            set => Set(ref _loginViewModel, value);
        }

        /// <summary>
        /// The IProductionStatus answer, which is simply the inverse of the dev-service flag.
        /// </summary>
        public bool IsProduction => !UseDevTenancyService;

        /// <summary>
        /// The name is lower-cased before comparing, so "PelsaVik" also matches.
        /// </summary>
        public bool IsPelsaVik => LoginViewModel.OrganizationName.ToLower().Equals("pelsavik");

        /// <summary>
        /// The logs folder is resolved against the process's current working directory, not the
        /// executable's folder.
        /// </summary>
        public void ShowLogs()
        {
            Process.Start(new ProcessStartInfo("explorer.exe", System.Environment.CurrentDirectory + "\\logs")
                { UseShellExecute = true });
        }

        public string AppName => _productInformation.ApplicationName;

        public string Version { get; }

        public string SubTitle => _productInformation.SubTitle;

        public string CopyrightInformation => _productInformation.CopyrightInformation;

        public bool ShowTenancyServiceSelector
        {
            get => _showTenancyServiceSelector;
            set => Set(ref _showTenancyServiceSelector, value);
        }
        
        public bool ShowAdditionalErrorText
        {
            get => _showAdditionalErrorText;
            set => Set(ref _showAdditionalErrorText, value);
        }

        public string AdditionalErrorText
        {
            get => _additionalErrorText;
            set => Set(ref _additionalErrorText, value);
        }

        public bool UseDevTenancyService
        {
            get => _useDevTenancyService;
            set
            {
                if (value == _useDevTenancyService)
                {
                    return;
                }
                _useDevTenancyService = value;
                // The save runs as a NotifyTask that the setter does not wait for. After storing
                // the URL it restarts the application, while the organisation name reset and
                // change notification happen straight away.
                NotifyTask.Create(
                    SaveTenancyServiceUrl(_useDevTenancyService ? "https://tenancy-dev.platform.example" : "https://tenancy.platform.example"));

                LoginViewModel.ResetOrganizationName();
                NotifyOfPropertyChange(() => UseDevTenancyService);
            }
        }

        /// <summary>
        /// The stored URI is read only when AdvancedDebugFeatures parses as a bool. "true" shows
        /// the selector, while "false" still loads the dev flag but hides it. A missing or
        /// unparsable setting leaves the flag false, so IsProductionTenant ends up true.
        /// </summary>
        private async Task InitializeForm()
        {
            var flagExists = bool.TryParse(ConfigurationManager.AppSettings["AdvancedDebugFeatures"], out var value);
            if (flagExists)
            {
                // Writes the field rather than the property, so loading the stored value triggers
                // no save or restart. Any stored URI other than the production one, null included,
                // counts as dev.
                _useDevTenancyService = await _authSettingsStorage.GetTenancyServiceUri() != "https://tenancy.platform.example";

                NotifyOfPropertyChange(() => UseDevTenancyService);

                ShowTenancyServiceSelector = value;
            }

            IsProductionTenant = !_useDevTenancyService;
        }

        /// <summary>
        /// Provides a "white list" solution to non-sso accounts
        /// </summary>
        public async Task LoginWithNoUser()
        {
            // Looks up the public tenant anonymously by the typed organisation name, on the
            // service the dev flag selects. It stores the tenant, then completes the login. On any
            // failure the message goes to AdditionalErrorText and the login task stays pending.
            try
            {
                var organizationName = LoginViewModel.OrganizationName;
                var client = new TenancyServiceClient(new Config { BaseUrl = UseDevTenancyService ? "https://tenancy-dev.platform.example" : "https://tenancy.platform.example"});
                client.UseAnonymous();
                var tenant = await client.Tenants.GetPublicAsync(organizationName);
                await _authSettingsStorage.SetTenantInfo(tenant);

                _loginCompletion.SetResult(new NoUserUserInfoProvider(tenant, _restarter));
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                AdditionalErrorText = e.Message;
            }
        }
        public async Task SaveTenancyServiceUrl(string tenancyServiceUrl)
        {
            // The restart happens only after the URI has been stored.
            await _authSettingsStorage.SetTenancyServiceUri(tenancyServiceUrl);
            _restarter.ShutdownAndRestartApplication();
        }

        public string PluginProgressText
        {
            get => _pluginProgressText;
            set => Set(ref _pluginProgressText, value);
        }

        public Task<IUserInfoProvider> LoginAsync()
        {
            if (_loginCompletion == null)
            {
                throw new InvalidOperationException("Must call reset before awaiting the login.");
            }

            // Every call until the next Reset returns the same task.
            return _loginCompletion.Task;
        }

        public void Reset()
        {
            // A task handed out before this call belongs to the old source and is not completed by
            // later logins.
            _loginCompletion = new TaskCompletionSource<IUserInfoProvider>();
            _performShutdown = true;
        }

        public void Close()
        {
            // Cleared before TryCloseAsync so OnDeactivateAsync closes the window without shutting
            // the application down.
            _performShutdown = false;
            TryCloseAsync();
        }

        protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
        {
            await base.OnDeactivateAsync(close, cancellationToken);
            // Only a real close while the flag is still set ends the whole application.
            if (close && _performShutdown)
            {
                Application.Current.Shutdown();
            }
        }

        private void LoggedIn(object sender, UserEventArgs e)
        {
            _loginCompletion.SetResult(e.UserInfoProvider);
        }

        /// <summary>
        /// Prefers the resolved tenant id and falls back to the typed organisation name; either
        /// value is formatted into the resource text.
        /// </summary>
        public string LoginWhiteListText => string.Format(Resources.StartWhiteList_Text,
            LoginViewModel?.AuthManager?.TenantInfo?.TenantId ?? LoginViewModel?.OrganizationName);

        /// <summary>
        /// Hidden for an empty name, for exactly "pelsavik" (case-sensitive, unlike
        /// IsPelsaVik), and while anything loads or the organisation picker is open.
        /// </summary>
        public bool ShowWhiteListButton => !string.IsNullOrEmpty(LoginViewModel.OrganizationName) && 
                                           LoginViewModel.OrganizationName != "pelsavik" &&
                                           LoginViewModel.FormLoading == false && LoginViewModel.ProvidersLoading == false &&
                                           LoginViewModel.OrganizationNameSelectionIsVisible == false;

        /// <summary>
        /// The overlay is shown before the cache is read. The very first call (no cached value, so
        /// false) shows the first-use text and stores true. Later calls show the given message or
        /// the update-check text.
        /// </summary>
        public async Task ShowLoadingProgress(string message = null)
        {
            ShowingPluginLoadingProgress = true;
            // GetOrCreateObject stores the created false when the key is absent.
            var firstUse = await _blobCache.GetOrCreateObject(FirstUseKey, () => false);
            if (!firstUse)
            {
                PluginProgressText = Resources.Initialize_First_Use;
                await _blobCache.InsertObject(FirstUseKey, true);
            }
            else
            {
                PluginProgressText = message ?? Resources.Checking_Updates;
            }
        }
        
        public bool ShowingPluginLoadingProgress
        {
            get => _showPluginProgress;
            set
            {
                // The inverse property is raised only when Set reports an actual change.
                if (Set(ref _showPluginProgress, value))
                {
                    NotifyOfPropertyChange(() => IsNotShowingPluginLoadingProgress);
                }
            }
        }

        public bool IsNotShowingPluginLoadingProgress => !ShowingPluginLoadingProgress;
        public bool IsProductionTenant { get; set; }

        public Task Initialized { get; }

        public void HideLoadingProgress()
        {
            ShowingPluginLoadingProgress = false;
        }

        /// <summary>
        /// Error changes start a background check, and the three properties that the white-list
        /// text and button depend on re-raise both of them.
        /// </summary>
        private void OnLoginViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Error"))
            {
                NotifyTask.Create(async () =>
                {
                    // A blank or empty Error just hides the extra text; otherwise the text is
                    // shown and filled by a probe.
                    if (!string.IsNullOrWhiteSpace(LoginViewModel.Error))
                    {
                        ShowAdditionalErrorText = true;
                        var handler = new HttpClientHandler().DecorateWith(_diagnosticLoggingHandlerFactory.Create());

                        // The client and its diagnostic logging handler live only for this one
                        // probe.
                        using var client = new HttpClient(handler);

                        // Without tenant info the tenancy service root is probed. A success
                        // suggests the organisation name is wrong, while a failure or exception
                        // points at connectivity to that URL.
                        if (LoginViewModel?.AuthManager?.TenantInfo == null)
                        {
                            var tenancyUrl = await _authSettingsStorage.GetTenancyServiceUri();
                            
                            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, new Uri(tenancyUrl));
                            // An unreachable service counts as an unsuccessful answer.
                            var result = await client.SendAsync(httpRequestMessage).ContinueWith(t => t.IsCompletedSuccessfully && t.Result.IsSuccessStatusCode);
                            AdditionalErrorText = result
                                ? "Please verify your organization name and try again"
                                : "Please verify connectivity to:\r\n" + tenancyUrl;
                        }
                        else
                        {
                            // The domain and "mobile" are joined with no separator, so the domain
                            // needs a trailing slash for the path to form. A success clears the
                            // extra text.
                            var httpRequestMessage =
                                new HttpRequestMessage(HttpMethod.Get,
                                    LoginViewModel.AuthManager.TenantInfo.Auth0Domain + "mobile");
                            var result = await client.SendAsync(httpRequestMessage).ContinueWith(t => t.IsCompletedSuccessfully && t.Result.IsSuccessStatusCode);
                            AdditionalErrorText = result
                                ? string.Empty
                                : "Please verify connectivity to:\r\n" + LoginViewModel.AuthManager.TenantInfo.Auth0Domain;
                        }
                    }
                    else
                    {
                        ShowAdditionalErrorText = false;
                    }
                });
                
            }

            // These are the LoginViewModel properties that LoginWhiteListText and
            // ShowWhiteListButton read.
            if (e.PropertyName.Equals("OrganizationName") || 
                e.PropertyName.Equals("ProvidersLoading")||
                e.PropertyName.Equals("FormLoading"))
            {
                NotifyOfPropertyChange(() => this.LoginWhiteListText);
                NotifyOfPropertyChange(() => this.ShowWhiteListButton);
            }
        }
    }

    /// <summary>
    /// Supplies a user for tenants entered without sign-in: the given tenant, a single scope
    /// "None", a role claim of "Any", and a logout that restarts the application.
    /// </summary>
    public class NoUserUserInfoProvider : IUserInfoProvider
    {
        private readonly IRestarter _restarter;
        public NoUserUserInfoProvider(PelsaVik.Services.Tenancy.Contracts.Resources.TenantInfoResource tenant, IRestarter restarter)
        {
            _restarter = restarter;
            User = new User
            {
                Auth0User = new UserInfo(),
                Scopes = new[] { "None" },
                TenantInfo = tenant
            };
            // The claims dictionary is created after the object initializer, and the role claim
            // type is set to a one-element array.
            User.Auth0User.AdditionalClaims = new System.Collections.Generic.Dictionary<string, JToken>();
            User.Auth0User.AdditionalClaims[System.Security.Claims.ClaimTypes.Role] =
                new JArray("Any");
        }

        /// <summary>
        /// Of these events, only LoggedOut is raised in this class.
        /// </summary>
        public event EventHandler<UserEventArgs> TokenRefreshed;
        public event EventHandler LoggingOut;
        public event EventHandler LoggedOut;
        public event EventHandler<ConnectionStatusEventArgs> ConnectionStatusChanged;
        
        public Task LogoutAsync()
        {
            // LoggedOut is raised before the restart so subscribers run while the application is
            // still up.
            LoggedOut?.Invoke(this, new EventArgs());

            _restarter.ShutdownAndRestartApplication();
            return Task.CompletedTask;
        }

        public Task RequestTokenRefreshAsync()
        {
            // There is no token to refresh, so this completes at once.
            return Task.CompletedTask;
        }

        /// <summary>
        /// SessionId and IsOnline are never assigned here, so they stay Guid.Empty and false.
        /// </summary>
        public Guid SessionId { get; }
        public User User { get; }
        public bool IsOnline { get; }
    }
}
