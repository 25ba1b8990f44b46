// Stand-in for the view models of the maker's PelsaVik.Desktop.Common and
// PelsaVik.WindowsPresentation (not available): headers, notification messages and panels,
// window stages, themes and commands.
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Caliburn.Micro;
using PelsaVik.Client.Common.Notifications;
using PelsaVik.Desktop.Common.Interfaces;

namespace PelsaVik.Desktop.Common.ViewModels
{
    public class TextHeaderViewModel : PropertyChangedBase
    {
        public TextHeaderViewModel(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    /// <summary>The notifications panel: the messages, and clearing them.</summary>
    public class NotificationViewModel : PropertyChangedBase
    {
        private readonly INotificationService _service;

        public NotificationViewModel(INotificationService service)
        {
            _service = service;
            _service.RequestedVisibilityChanged += (_, _) => NotifyOfPropertyChange(nameof(IsShowingNotifications));
        }

        public System.Collections.ObjectModel.ObservableCollection<INotificationMessage> Notifications => _service.Notifications;

        public bool IsShowingNotifications => _service.IsShowingNotifications;

        public void ClearMessages() => _service.ClearMessages();
    }
}

namespace PelsaVik.Desktop.Common.ViewModels.Notifications
{
    /// <summary>The header's alert button: how many notifications there are, and opening their panel.</summary>
    public class AlertHeaderViewModel : PropertyChangedBase
    {
        private readonly INotificationService _service;

        public AlertHeaderViewModel(INotificationService service)
        {
            _service = service;
            _service.Notifications.CollectionChanged += (_, _) => NotifyOfPropertyChange(nameof(Count));
        }

        public int Count => _service.Notifications.Count;

        public void ShowNotifications()
        {
            if (_service.IsShowingNotifications)
                _service.HideNotifications();
            else
                _service.ShowNotifications();
        }
    }

    public class InfoNotificationViewModel : InfoNotificationMessage
    {
        public InfoNotificationViewModel(string message, NotificationType notificationType) : base(message, notificationType)
        {
        }
    }

    public class ErrorNotificationViewModel : PropertyChangedBase, INotificationMessage
    {
        public ErrorNotificationViewModel(string errorMessageTitle, Exception exception, [CallerMemberName] string propertyName = null)
        {
            ErrorMessageTitle = errorMessageTitle;
            Exception = exception;
            Timestamp = DateTime.Now;
        }

        public string ErrorMessageTitle { get; }
        public Exception Exception { get; }
        public string Message => $"{ErrorMessageTitle}: {Exception?.Message}";
        public DateTime Timestamp { get; }
        public NotificationType NotificationType => NotificationType.Error;
    }
}

namespace PelsaVik.WindowsPresentation.Controls
{
    /// <summary>A stage as the main window shows it: open while the stage is active.</summary>
    public class WindowStage : PropertyChangedBase
    {
        public WindowStage(IStage stage, string name)
        {
            Stage = stage;
            Name = name;
            if (stage is IActivate activate)
                activate.Activated += (_, _) => { NotifyOfPropertyChange(nameof(IsOpen)); return System.Threading.Tasks.Task.CompletedTask; };
            if (stage is IDeactivate deactivate)
                deactivate.Deactivated += (_, _) => { NotifyOfPropertyChange(nameof(IsOpen)); return System.Threading.Tasks.Task.CompletedTask; };
        }

        public IStage Stage { get; }
        public string Name { get; }
        public bool IsOpen => Stage is IActivate { IsActive: true };
    }
}

namespace PelsaVik.WindowsPresentation
{
    /// <summary>The colours of the application's windows.</summary>
    public class Theme
    {
        public string Name { get; set; }
        public string Background { get; set; }
        public string Foreground { get; set; }
    }

    /// <summary>Applies a theme as the application's ThemeBackground and ThemeForeground brushes.</summary>
    public static class ThemingManager
    {
        public static Theme Light { get; } = new() { Name = "Light", Background = "#FFFFFFFF", Foreground = "#FF202020" };
        public static Theme Dark { get; } = new() { Name = "Dark", Background = "#FF202020", Foreground = "#FFF0F0F0" };

        public static void ApplyTheme(Theme theme)
        {
            Execute.OnUIThread(() =>
            {
                var resources = Application.Current?.Resources;
                if (resources == null)
                    return;
                resources["ThemeBackground"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(theme.Background));
                resources["ThemeForeground"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(theme.Foreground));
            });
        }
    }
}

namespace PelsaVik.WindowsPresentation.Data
{
    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;

        public DelegateCommand(Action execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute();
    }
}
