/*
 * Shell view model: it exposes the stage manager's window stages and applies the saved theme when
 * constructed. When its view loads, it initialises the module manager, hands it this shell, and
 * makes the view the application's main window.
 */
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using System.Windows;
using Caliburn.Micro;
using Nito.Mvvm;
using PelsaVik.Desktop.Common.Interfaces;
using PelsaVik.Desktop.Common.Services;
using PelsaVik.ArcFMConnectivityEvaluator.Contracts;
using PelsaVik.WindowsPresentation;
using PelsaVik.WindowsPresentation.Controls;

namespace PelsaVik.ArcFMConnectivityEvaluator.ViewModels
{
    [Export(typeof(IShell))]
    public class MainWindowViewModel : Screen, IShell
    {
        private readonly IStageManager _stageManager;
        private readonly IModuleManager _moduleManager;

        [ImportingConstructor]
        public MainWindowViewModel(IStageManager stageManager, IModuleManager moduleManager)
        {
            _stageManager = stageManager;
            _moduleManager = moduleManager;

            NotifyTask.Create(ApplyPersistedTheme());
        }

        public BindableCollection<WindowStage> Stages => _stageManager.Stages;

        private async Task ApplyPersistedTheme()
        {
            var serviceClients = IoC.Get<IServiceClients>();
            var theme = await serviceClients.GetTheme();
            // Falls back to the light theme when no theme or theme value comes back.
            ThemingManager.ApplyTheme(theme?.Value?.ToObject<Theme>() ?? ThemingManager.Light);
        }

        protected override void OnViewLoaded(object view)
        {
            // Modules are initialised before the base view-loaded handling runs, and only receive
            // ShellLoaded afterwards.
            _moduleManager.Initialize();
            
            base.OnViewLoaded(view);
            _moduleManager.ShellLoaded(this);
            Application.Current.MainWindow = this.GetView() as Window;
        }
    }
}
