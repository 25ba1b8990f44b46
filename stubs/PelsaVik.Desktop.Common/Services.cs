// Stand-in for the shell services of the maker's PelsaVik.Desktop.Common (not available): the
// contracts the program's shell, stages, header items and modules meet, and the bases of its
// module, stage, region, input, notification and toast managers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Caliburn.Micro;
using PelsaVik.Client.Common;
using PelsaVik.Client.Common.Notifications;
using PelsaVik.Desktop.Common.Composition;
using PelsaVik.Desktop.Common.Interfaces;
using PelsaVik.WindowsPresentation.Controls;

namespace PelsaVik.Desktop.Common.Interfaces
{
    /// <summary>The main window's view model.</summary>
    public interface IShell
    {
    }

    /// <summary>A page shown over the main window until it is closed.</summary>
    public interface IStage
    {
        string Name { get; }
        void Show();
        void Close();
    }

    public interface IRightHeaderItem
    {
        bool IsEnabled { get; }
    }

    public interface IProductInformation
    {
        string ApplicationName { get; }
        string SubTitle { get; }
        string Version { get; }
        string CopyrightInformation { get; }
    }

    public interface IRestarter
    {
        void ShutdownAndRestartApplication(StartupEventArgs startupEventArgs = null);
    }

    public interface IApplicationReady
    {
        event EventHandler ApplicationIsReady;
    }

    /// <summary>A module told when the main window has loaded.</summary>
    public interface IShellLoadedModule
    {
        Task OnShellLoaded(IShell shell);
    }
}

namespace PelsaVik.Desktop.Common
{
    public class ApplicationReady : IApplicationReady
    {
        public event EventHandler ApplicationIsReady;

        public void OnApplicationReady() => ApplicationIsReady?.Invoke(this, EventArgs.Empty);
    }

    public static class ThreadingExtensions
    {
        /// <summary>Waits for the asynchronous work on a pool thread, so the caller's context cannot deadlock it.</summary>
        public static T Invoke<T>(Func<Task<T>> work) => Task.Run(work).GetAwaiter().GetResult();
    }

    public static class EnumerableExtensions
    {
        /// <summary>Starts the work for every item at once and completes when all have.</summary>
        public static Task ParallelForEach<T>(this IEnumerable<T> source, Func<T, Task> work) => Task.WhenAll(source.Select(work).ToList());
    }
}

namespace PelsaVik.Desktop.Common.Services
{
    public interface IModuleManager
    {
        Task OnStartup(StartupEventArgs e);
        void Setup();
        void Initialize();
        void ShellLoaded(IShell shell);
    }

    public interface IStageManager
    {
        BindableCollection<WindowStage> Stages { get; }
    }

    public interface IRegionManager
    {
        /// <summary>The view model of the named region, or null.</summary>
        object GetRegion(string regionName);
    }

    /// <summary>Tells of the keys pressed in the application's windows.</summary>
    public interface IInputManager
    {
        event EventHandler<KeyEventArgs> PreviewKeyDown;
    }

    public interface IToastService
    {
        void Show(INotificationMessage message);
    }
}

namespace PelsaVik.Desktop.Common.Services.Implementation
{
    using PelsaVik.Desktop.Common.Services;

    /// <summary>Runs the modules' steps in their order: startup, setup, initialize, shell loaded, tear down at process exit.</summary>
    public abstract class ModuleManagerBase : IModuleManager
    {
        private readonly List<Lazy<IModule, IOrderable>> _modules;

        protected ModuleManagerBase(IEnumerable<Lazy<IModule, IOrderable>> modules)
        {
            _modules = modules.ToBuilder().Ordered().ToList();
        }

        protected IEnumerable<IModule> Modules => _modules.Select(m => m.Value);

        public async Task OnStartup(StartupEventArgs e)
        {
            foreach (var module in Modules.OfType<IStartupModule>())
            {
                await module.OnStartup(e.Args);
            }

            // The application's own Exit handler ends the process with Environment.Exit, which
            // raises ProcessExit.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => TearDown();
        }

        public void Setup()
        {
            foreach (var module in Modules)
                module.Setup();
        }

        public void Initialize()
        {
            foreach (var module in Modules)
                module.Initialize();
        }

        public async void ShellLoaded(IShell shell)
        {
            foreach (var module in Modules.OfType<IShellLoadedModule>())
                await module.OnShellLoaded(shell);
        }

        private void TearDown()
        {
            foreach (var module in Modules.Reverse())
                module.TearDown();
        }
    }

    /// <summary>The stages, each in a window stage that shows it while it is active; Escape closes the open one.</summary>
    public abstract class StageManagerBase : IStageManager
    {
        protected StageManagerBase(IInputManager inputManager, IEnumerable<Lazy<IStage, INamed>> stages)
        {
            Stages = new BindableCollection<WindowStage>(stages.Select(s => new WindowStage(s.Value, s.Metadata.Name)));
            inputManager.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape && Stages.LastOrDefault(s => s.IsOpen) is { } open)
                    open.Stage.Close();
            };
        }

        public BindableCollection<WindowStage> Stages { get; }
    }

    /// <summary>Each region's view model, from the parts exported for it.</summary>
    public abstract class RegionManagerBase : IRegionManager
    {
        private readonly IEnumerable<Lazy<object, IRegionMetadata>> _regions;

        protected RegionManagerBase(IEnumerable<Lazy<object, IRegionMetadata>> regions)
        {
            _regions = regions;
        }

        public object GetRegion(string regionName) => _regions.FirstOrDefault(r => r.Metadata.RegionName == regionName)?.Value;
    }

    /// <summary>Listens to the keys pressed in every window of the application, once set up.</summary>
    public abstract class InputManagerBase : IInputManager, IModule
    {
        public event EventHandler<KeyEventArgs> PreviewKeyDown;

        public void Setup()
        {
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent, new KeyEventHandler((_, e) => PreviewKeyDown?.Invoke(this, e)));
        }

        public void Initialize()
        {
        }

        public void TearDown()
        {
        }
    }

    /// <summary>Keeps the notifications, shows a toast for each when asked, and opens or closes their panel.</summary>
    public abstract class NotificationServiceBase : INotificationService
    {
        private readonly IToastService _toastService;

        protected NotificationServiceBase(IToastService toastService)
        {
            _toastService = toastService;
        }

        public ObservableCollection<INotificationMessage> Notifications { get; } = new();

        public bool IsShowingNotifications { get; private set; }

        public event EventHandler<VisibilityEventArgs> RequestedVisibilityChanged;

        public virtual void AddMessage(INotificationMessage message, bool showToast = true)
        {
            Execute.OnUIThread(() => Notifications.Add(message));
            if (showToast)
                _toastService.Show(message);
        }

        /// <summary>The message stays until its toast closes.</summary>
        public void AddMessage(INotificationMessage message, IToast toast)
        {
            AddMessage(message, false);
            toast.Completed += (_, _) => RemoveMessage(message);
        }

        public void RemoveMessage(INotificationMessage message) => Execute.OnUIThread(() => Notifications.Remove(message));

        public void ClearMessages() => Execute.OnUIThread(() => Notifications.Clear());

        public void ShowNotifications() => SetVisibility(true);

        public void HideNotifications() => SetVisibility(false);

        private void SetVisibility(bool show)
        {
            IsShowingNotifications = show;
            RequestedVisibilityChanged?.Invoke(this, new VisibilityEventArgs(show));
        }
    }

    /// <summary>Shows each toast for a few seconds in a popup over the shell's window, once the shell exists.</summary>
    public abstract class ToastServiceBase : IToastService
    {
        private static readonly TimeSpan ShowFor = TimeSpan.FromSeconds(5);
        private readonly Lazy<IShell> _shell;

        protected ToastServiceBase(Lazy<IShell> shellFactory)
        {
            _shell = shellFactory;
        }

        public async void Show(INotificationMessage message)
        {
            if (_shell.Value == null)
                return;
            Popup toast = null;
            Execute.OnUIThread(() => toast = new Popup
            {
                PlacementTarget = (_shell.Value as IViewAware)?.GetView() as UIElement,
                Placement = PlacementMode.Center,
                Child = new Border
                {
                    Background = SystemColors.InfoBrush, BorderBrush = SystemColors.ActiveBorderBrush, BorderThickness = new Thickness(1),
                    Padding = new Thickness(12), Child = new TextBlock { Text = message.Message, Foreground = SystemColors.InfoTextBrush }
                },
                IsOpen = true
            });
            await Task.Delay(ShowFor);
            Execute.OnUIThread(() => toast.IsOpen = false);
        }
    }
}
