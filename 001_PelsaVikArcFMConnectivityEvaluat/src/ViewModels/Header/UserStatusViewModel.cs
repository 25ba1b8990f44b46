/*
 * Header item that shows the signed-in user's name, picture and tenant, with actions for the about
 * page, the log folder, theme selection and logout. It is exported through MEF with a new instance
 * per import and is an ICommand that can always execute; executing it starts Logout. User details
 * are read once in the constructor from IUserInfoProvider. IServiceClients decides how the tenant
 * is labelled and receives theme changes.
 */
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Input;
using Caliburn.Micro;
using Nito.Mvvm;
using PelsaVik.ArcFMConnectivityEvaluator.Contracts;
using PelsaVik.Client.Auth.Contracts;
using PelsaVik.Client.Common.Notifications;
using PelsaVik.Desktop.Common.Composition;
using PelsaVik.Desktop.Common.Interfaces;
using PelsaVik.Desktop.Common.ViewModels.Notifications;
using PelsaVik.Desktop.Update;
using PelsaVik.WindowsPresentation;
using Serilog;

namespace PelsaVik.ArcFMConnectivityEvaluator.ViewModels.Header
{
    [Export(typeof(IRightHeaderItem))]
    [Export(typeof(UserStatusViewModel))]
    [Name("UserStatusViewModel")]
    [Order("ExportLogsViewModel", "")]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class UserStatusViewModel : PropertyChangedBase, IRightHeaderItem, ICommand
    {
        private readonly IAppUpdate _appUpdate;
        private readonly IUserInfoProvider _userInfoProvider;
        private readonly IServiceClients _serviceClients;
        private readonly Lazy<IStage> _stage;
        private readonly INotificationService _notificationService;
        private string _userName;
        private string _picture;
        private Theme _selectedTheme;
        private bool _isDropDownOpen;
        private string _tenantId;

        [ImportingConstructor]
        public UserStatusViewModel(
            IAppUpdate appUpdate,
            IUserInfoProvider userInfoProvider,
            IServiceClients serviceClients,
            [Import(Stages.AboutProductStageViewModel.AboutStageName)] Lazy<IStage> stage, INotificationService notificationService)
        {
            _appUpdate = appUpdate;
            _userInfoProvider = userInfoProvider;
            _serviceClients = serviceClients;
            _stage = stage;
            _notificationService = notificationService;

            // These values are read only here, so this class does not refresh them later.
            UserName = _userInfoProvider.User.DisplayName;
            Picture = _userInfoProvider.User.Auth0User.Picture;

            // Outside production the tenant id gets the prefix "DEV: ", so tenant abc shows as
            // "DEV: abc".
            if (!serviceClients.IsProduction)
            {
                TenantId = "DEV: "+ _userInfoProvider.User.TenantId;
            }
            else
            {
                TenantId = _userInfoProvider.User.TenantId;
            }
        }

        public string UserName
        {
            get => _userName;
            set
            {
                // Returns early on an equal value so that no change notification is raised.
                if (value == _userName)
                {
                    return;
                }

                _userName = value;

                NotifyOfPropertyChange(nameof(UserName));
            }
        }

        public string Picture
        {
            get => _picture;
            set => Set(ref _picture, value);
        }

        public string TenantId
        {
            get => _tenantId;
            set => Set(ref _tenantId, value);
        }

        public bool IsDropDownOpen
        {
            get => _isDropDownOpen;
            set => Set(ref _isDropDownOpen, value);
        }
        public Theme SelectedTheme
        {
            get => _selectedTheme;
            set
            {
                // A changed theme is applied at once. It is sent to the service only when the
                // drop-down is open, so assignments made while it is closed stay local.
                if (!Set(ref _selectedTheme, value))
                {
                    return;
                }

                ThemingManager.ApplyTheme(value);
                if (IsDropDownOpen)
                {
                    _serviceClients.PutTheme(value);
                }
            }
        }

        public void ShowAboutPage()
        {
            _stage.Value.Show();
        }

        public void ShowLogs()
        {
            // Opens Explorer on the logs folder under the current directory; the path is built by
            // string concatenation.
            Process.Start(
                new ProcessStartInfo(@"explorer.exe", Environment.CurrentDirectory + @"\logs")
                { UseShellExecute = true });
        }

        public async Task Logout()
        {
            Log.Debug($"Processing Logout for {UserName}");
            // While an update is in progress, logout is refused and a warning notification is
            // shown instead. Otherwise the event is tracked and the provider logs the user out.
            if (_appUpdate.IsUpdating)
            {
                _notificationService.AddMessage(new InfoNotificationViewModel(Properties.Resources.Upgrade_InProgress, NotificationType.Warning), true);
            }
            else
            {
                Bootstrapper.Client.TrackEvent("Logout");
                await _userInfoProvider.LogoutAsync();
                Log.Debug($"User logged out {UserName}");
            }

        }

        #region ICommand

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter)
        {
            Log.Debug($"User.StatusViewModel.Execute() for {UserName}");
            // Logout is started without being awaited, so Execute returns at once while it runs,
            // and the NotifyTask wrapper is not kept.
            NotifyTask.Create(Logout);
        }

        public event EventHandler CanExecuteChanged;
        protected virtual void OnCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        public bool IsEnabled => true;

        #endregion
    }
}
