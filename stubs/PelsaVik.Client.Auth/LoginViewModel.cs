// Stand-in for the sign-in form of the maker's desktop authentication library (not available):
// the organization name, its sign-in through the AuthManager, and the form's state.
using System;
using System.Threading.Tasks;
using Caliburn.Micro;
using PelsaVik.Client.Auth.Contracts;

namespace PelsaVik.Client.Auth.Desktop.ViewModels
{
    public class LoginViewModel : Screen
    {
        private readonly IAuthenticationSettingsStorage _storage;
        private string _organizationName = string.Empty;
        private string _error;
        private bool _formLoading;

        public LoginViewModel(IAuthManager authManager, IAuthenticationSettingsStorage storage)
        {
            AuthManager = authManager;
            _storage = storage;
            _ = LoadOrganizationNameAsync();
        }

        public IAuthManager AuthManager { get; }

        public string OrganizationName
        {
            get => _organizationName;
            set => Set(ref _organizationName, value ?? string.Empty);
        }

        public string Error
        {
            get => _error;
            set => Set(ref _error, value);
        }

        public bool FormLoading
        {
            get => _formLoading;
            set => Set(ref _formLoading, value);
        }

        /// <summary>The organizations' sign-in providers are known once the tenant is looked up.</summary>
        public bool ProvidersLoading => false;

        public bool OrganizationNameSelectionIsVisible => false;

        public void ResetOrganizationName() => OrganizationName = string.Empty;

        public async Task Login()
        {
            FormLoading = true;
            Error = null;
            try
            {
                await AuthManager.LoginAsync(OrganizationName);
            }
            catch (Exception e)
            {
                Error = e.Message;
            }
            finally
            {
                FormLoading = false;
            }
        }

        private async Task LoadOrganizationNameAsync()
        {
            try
            {
                OrganizationName = await _storage.GetOrganizationNameAsync();
            }
            catch (Exception e)
            {
                Error = e.Message;
            }
        }
    }
}
