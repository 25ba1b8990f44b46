// Stand-in for the maker's PelsaVik.Desktop.Update (not available): checking the program's
// release feed, the restart through Squirrel, and the module that checks on a schedule. The
// stand-in reads the feed but applies no update, since the Squirrel framework that would install
// one can't be had.
using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using PelsaVik.Client.Common;
using PelsaVik.Client.Common.Notifications;
using PelsaVik.Desktop.Common.Interfaces;
using Serilog;

namespace PelsaVik.Desktop.Update
{
    public class AppUpdateStatusChangedEventArgs : EventArgs
    {
        public AppUpdateStatusChangedEventArgs(bool updateHasBeenApplied)
        {
            UpdateHasBeenApplied = updateHasBeenApplied;
        }

        public bool UpdateHasBeenApplied { get; }
    }

    public interface IAppUpdate
    {
        bool IsUpdating { get; }
        bool IsCheckingForUpdates { get; }
        bool UpdateHasBeenApplied { get; }
        Exception LastException { get; }
        event EventHandler<AppUpdateStatusChangedEventArgs> AppUpdateStatusChanged;
        Task CheckStatusAndUpdate();
        Version CurrentVersion();
    }

    /// <summary>
    /// Reads the RELEASES feed at the update address (lines "SHA1 Name-1.2.3-full.nupkg size") for
    /// the newest version. A failed check is kept as LastException and thrown.
    /// </summary>
    public abstract class AppUpdateBase : IAppUpdate
    {
        private readonly string _updateUrl;
        private readonly Func<DelegatingHandler> _handler;
        private readonly INotificationService _notifications;

        protected AppUpdateBase(string updateUrl, Func<DelegatingHandler> diagnosticLoggingHandler, INotificationService notifications)
        {
            _updateUrl = updateUrl.EndsWith("/") ? updateUrl : updateUrl + "/";
            _handler = diagnosticLoggingHandler;
            _notifications = notifications;
        }

        public bool IsUpdating => false;
        public bool IsCheckingForUpdates { get; private set; }
        public bool UpdateHasBeenApplied => false;
        public Exception LastException { get; private set; }

        public event EventHandler<AppUpdateStatusChangedEventArgs> AppUpdateStatusChanged;

        public Version CurrentVersion() => Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);

        public async Task CheckStatusAndUpdate()
        {
            IsCheckingForUpdates = true;
            try
            {
                var handler = _handler();
                handler.InnerHandler = new HttpClientHandler();
                using var client = new HttpClient(handler);
                var releases = await client.GetStringAsync(new Uri(new Uri(_updateUrl), "RELEASES"));
                var newest = Regex.Matches(releases, @"-(\d+(?:\.\d+){1,3})-(?:full|delta)\.nupkg")
                    .Select(m => Version.Parse(m.Groups[1].Value)).DefaultIfEmpty(CurrentVersion()).Max();
                LastException = null;
                if (newest > CurrentVersion())
                {
                    Log.Information("Version {Version} is available at {Url}", newest, _updateUrl);
                    _notifications?.AddMessage(new InfoNotificationMessage($"Version {newest} is available.", NotificationType.Information), false);
                }

                AppUpdateStatusChanged?.Invoke(this, new AppUpdateStatusChangedEventArgs(UpdateHasBeenApplied));
            }
            catch (Exception e)
            {
                LastException = e;
                throw;
            }
            finally
            {
                IsCheckingForUpdates = false;
            }
        }
    }

    /// <summary>Restarts through Squirrel with the start's arguments; the stand-in never installs an update that would hold it back.</summary>
    public class SquirrelRestarter : IRestarter
    {
        public SquirrelRestarter(IAppUpdate appUpdate, INotificationService notifications)
        {
        }

        public void ShutdownAndRestartApplication(StartupEventArgs startupEventArgs = null)
        {
            Squirrel.UpdateManager.RestartApp(arguments: string.Join(" ", (startupEventArgs?.Args ?? Array.Empty<string>()).Select(a => $"\"{a}\"")));
        }
    }

    /// <summary>Checks for updates once the application is ready and then every few hours.</summary>
    public abstract class CheckForUpdatesModuleBase : IModule
    {
        private readonly IAppUpdate _appUpdate;
        private readonly TimeSpan _interval;

        protected CheckForUpdatesModuleBase(IAppUpdate appUpdate, INotificationService notifications, IApplicationReady applicationReady, int intervalHours)
        {
            _appUpdate = appUpdate;
            _interval = TimeSpan.FromHours(intervalHours);
            applicationReady.ApplicationIsReady += async (_, _) => await CheckAsync();
        }

        private async Task CheckAsync()
        {
            while (true)
            {
                await Task.Delay(_interval);
                try
                {
                    await _appUpdate.CheckStatusAndUpdate();
                }
                catch (Exception e)
                {
                    Log.Warning(e, "Update check failed");
                }
            }
        }

        public void Setup()
        {
        }

        public void Initialize()
        {
        }

        public void TearDown()
        {
        }
    }
}
