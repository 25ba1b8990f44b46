using Serilog;
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using PelsaVik.Client.Common.Notifications;
using PelsaVik.Desktop.Common;
using PelsaVik.Desktop.Common.Composition;
using PelsaVik.Desktop.Common.Interfaces;
using PelsaVik.Desktop.Common.ViewModels.Notifications;
using PelsaVik.Desktop.Update;
using PelsaVik.WindowsPresentation.Data;

namespace PelsaVik.ArcFMConnectivityEvaluator.ViewModels.Stages
{
    [Export(typeof(IStage)), PartCreationPolicy(CreationPolicy.Shared), Name(AboutStageName), Export(AboutStageName, typeof(IStage))]
    public class AboutProductStageViewModel : StageViewModelBase
    {
        public const string AboutStageName = "About";
        private readonly IProductInformation _productInfo;
        private readonly IAppUpdate _appUpdate;
        private readonly INotificationService _notificationService;

        [ImportingConstructor]
        public AboutProductStageViewModel(IProductInformation productInfo, IAppUpdate appUpdate, INotificationService notificationService)
        {
            _productInfo = productInfo;
            _appUpdate = appUpdate;
            _notificationService = notificationService;
            var assembly = Assembly.GetEntryAssembly();
            var version = assembly!.GetName().Version!;
            AssemblyVersion = $"{version.Major}.{version.Minor}.{version.Build}";
            BuildVersion = FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
            OpenLogsCommand = new DelegateCommand(OpenLogs);
        }

        public string CopyrightInformation => _productInfo.CopyrightInformation;

        public string AssemblyVersion { get; }

        public string Version => _productInfo.Version;

        public string BuildVersion { get; }

        public void LaunchUri(string uri)
        {
            // https://github.com/dotnet/corefx/issues/10361
            var psi = new ProcessStartInfo
            {
                FileName = uri,
                UseShellExecute = true
            };
            // With UseShellExecute set, the shell picks the handler for the URI, for example the
            // default browser for a web address.
            Process.Start(psi);
        }

        public DelegateCommand OpenLogsCommand { get; set; }
        public void OpenLogs()
        {
            string exeLocation = Assembly.GetAssembly(typeof(AceMainViewModel))!.Location;
            // Swaps the assembly's file name in its path for "logs", so Explorer is pointed at the
            // logs folder beside the assembly. If the path does not contain that exact file name,
            // it is left unchanged.
            exeLocation = exeLocation.Replace("PelsaVik.ArcFMConnectivityEvaluator.dll", "logs");
            try
            {
                Process.Start(Environment.GetEnvironmentVariable("WINDIR") + @"\explorer.exe", exeLocation);
            }
            catch (Exception ex)
            {
                _notificationService.AddMessage(new ErrorNotificationMessage("Unable to open logs folder", ex, nameof(OpenLogs)));
            }
        }

        public async Task CheckForUpdates()
        {

            try
            {
                // Any exception from the update check is turned into an error notification, so the
                // returned task does not fault.
                await _appUpdate.CheckStatusAndUpdate();
            }
            catch(Exception ex)
            {           
                _notificationService.AddMessage(new ErrorNotificationViewModel("Could not check for updates", ex, nameof(CheckForUpdates)));
            }
        }
    }
}
