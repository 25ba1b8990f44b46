/*
 * Wraps one application's requirements for the app picker. The requirements' alias becomes the
 * bindable name, and the icon path is kept as a resource key. When the view loads, its icon
 * content is bound to that resource key.
 */
using Caliburn.Micro;
using PelsaVik.ArcFMConnectivityEvaluator.Contracts;
using PelsaVik.ArcFMConnectivityEvaluator.Services;
using System.ComponentModel.Composition;
using System.Windows;

namespace PelsaVik.ArcFMConnectivityEvaluator.ViewModels
{
    public class AppViewModel : Screen
    { 
        public IApplicationRequirements Requirements { get; }
        private string _appName;
        public string PathKey { get; }


        [ImportingConstructor]
        public AppViewModel(IApplicationRequirements requirements)
        {
            Requirements = requirements;
            _appName = requirements.ApplicationNameAlias; 
            PathKey = requirements.ApplicationIconPath;
        }

        protected override void OnViewLoaded(object view)
        {
            base.OnViewLoaded(view);
   

            var appView = view as Views.AppView;
            // SetResourceReference treats PathKey as a resource key, so the icon is looked up in
            // resources, not loaded from a file path.
            appView.IconContent.SetResourceReference(System.Windows.Controls.ContentControl.ContentProperty, PathKey); 
            appView.InvalidateVisual();
        }

        public string AppName
        {
            get => _appName;
            set => Set(ref _appName, value);
        }
    }
}
