// Stand-in for the WPF part of Caliburn.Micro (the Caliburn.Micro package is not served here;
// Caliburn.Micro.Core is): the bootstrapper that joins the container and the application, the
// window manager, and the WPF platform provider that Caliburn.Micro.Core's screens use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Caliburn.Micro
{
    public abstract class BootstrapperBase
    {
        private readonly bool _useApplication;

        protected BootstrapperBase(bool useApplication = true)
        {
            _useApplication = useApplication;
        }

        /// <summary>Joins Caliburn.Micro to the container and, when asked, to the application's start.</summary>
        protected void Initialize()
        {
            PlatformProvider.Current = new XamlPlatformProvider();
            IoC.GetInstance = GetInstance;
            IoC.GetAllInstances = GetAllInstances;
            IoC.BuildUp = BuildUp;
            AssemblySource.Instance.Clear();
            AssemblySource.Instance.AddRange(SelectAssemblies());
            Configure();
            if (_useApplication && Application.Current != null)
            {
                Application.Current.Startup += OnStartup;
            }
        }

        protected virtual void Configure()
        {
        }

        protected abstract IEnumerable<Assembly> SelectAssemblies();

        protected abstract object GetInstance(Type service, string key);

        protected abstract IEnumerable<object> GetAllInstances(Type service);

        protected abstract void BuildUp(object instance);

        protected abstract void OnStartup(object sender, StartupEventArgs e);

        /// <summary>Shows the view of the view model that the container gives for the type, as the main window.</summary>
        protected Task DisplayRootViewForAsync<TViewModel>() =>
            IoC.Get<IWindowManager>().ShowWindowAsync(IoC.GetInstance(typeof(TViewModel), null));
    }

    internal static class AssemblySource
    {
        public static List<Assembly> Instance { get; } = new();
    }

    public interface IWindowManager
    {
        Task ShowWindowAsync(object rootModel);
    }

    public class WindowManager : IWindowManager
    {
        /// <summary>
        /// Shows the model's view in a window, activating the model first and deactivating it
        /// when the window closes.
        /// </summary>
        public async Task ShowWindowAsync(object rootModel)
        {
            var view = ViewLocator.LocateForModel(rootModel);
            var window = view as Window ?? new Window { Content = view, SizeToContent = SizeToContent.WidthAndHeight };
            ViewModelBinder.Bind(rootModel, window);
            if (rootModel is IHaveDisplayName && window.Title == string.Empty)
            {
                window.SetBinding(Window.TitleProperty, nameof(IHaveDisplayName.DisplayName));
            }

            if (rootModel is IActivate activate)
            {
                await activate.ActivateAsync();
            }

            if (rootModel is IDeactivate deactivate)
            {
                window.Closed += async (_, _) => await deactivate.DeactivateAsync(true);
            }

            window.Show();
        }
    }

    /// <summary>Runs work on the application's dispatcher, and ties screens to the load and close of their views.</summary>
    internal class XamlPlatformProvider : IPlatformProvider
    {
        private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

        public bool InDesignMode => false;

        public bool PropertyChangeNotificationsOnUIThread => true;

        public void BeginOnUIThread(Action action) => _dispatcher.BeginInvoke(action);

        public Task OnUIThreadAsync(Func<Task> action) => _dispatcher.CheckAccess() ? action() : _dispatcher.InvokeAsync(action).Task.Unwrap();

        public void OnUIThread(Action action)
        {
            if (_dispatcher.CheckAccess())
                action();
            else
                _dispatcher.Invoke(action);
        }

        public object GetFirstNonGeneratedView(object view) => view;

        public void ExecuteOnFirstLoad(object view, Action<object> handler)
        {
            if (view is not FrameworkElement element)
                return;
            if (element.IsLoaded)
            {
                handler(element);
                return;
            }

            RoutedEventHandler loaded = null;
            loaded = (_, _) =>
            {
                element.Loaded -= loaded;
                handler(element);
            };
            element.Loaded += loaded;
        }

        public void ExecuteOnLayoutUpdated(object view, Action<object> handler)
        {
            if (view is not FrameworkElement element)
                return;
            EventHandler updated = null;
            updated = (_, _) =>
            {
                element.LayoutUpdated -= updated;
                handler(element);
            };
            element.LayoutUpdated += updated;
        }

        public Func<CancellationToken, Task> GetViewCloseAction(object viewModel, ICollection<object> views, bool? dialogResult) => _ =>
        {
            foreach (var window in views.OfType<DependencyObject>().Select(v => v as Window ?? Window.GetWindow(v)).Where(w => w != null).Distinct())
            {
                window.Close();
            }

            return Task.CompletedTask;
        };
    }
}
