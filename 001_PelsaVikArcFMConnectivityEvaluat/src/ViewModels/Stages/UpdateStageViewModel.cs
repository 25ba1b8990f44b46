/*
 * Backs an Updates stage that shows the running version and restarts the application on request.
 * One shared instance is exported as IStage and also under the Updates contract name.
 */
using System.ComponentModel.Composition;
using Caliburn.Micro;
using PelsaVik.Desktop.Common;
using PelsaVik.Desktop.Common.Composition;
using PelsaVik.Desktop.Common.Interfaces;
using PelsaVik.Desktop.Update;
using PelsaVik.WindowsPresentation.Data;

namespace PelsaVik.ArcFMConnectivityEvaluator.ViewModels.Stages
{
    [Export(typeof(IStage)), PartCreationPolicy(CreationPolicy.Shared), Name(UpdateStageName), Export(UpdateStageName, typeof(IStage))]
    public sealed class UpdateStageViewModel : StageViewModelBase
    {
        public const string UpdateStageName = "Updates";
        private readonly IAppUpdate _appUpdate;
        private readonly IRestarter _restarter;

        [ImportingConstructor]
        public UpdateStageViewModel(IAppUpdate appUpdate, IRestarter restarter)
        {
            _appUpdate = appUpdate;
            _restarter = restarter;
        }

        /// <summary>
        /// Asks IAppUpdate for the version on every get instead of caching it.
        /// </summary>
        public string CurrentVersion => _appUpdate.CurrentVersion().ToString();

        public void Restart()
        {
            // Fetches the startup arguments from the IoC container when Restart is called and
            // passes them to the restarter, so they must already be registered there.
            _restarter.ShutdownAndRestartApplication(IoC.Get<System.Windows.StartupEventArgs>());
        }
    }
}
