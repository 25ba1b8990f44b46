using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.ApplicationInsights.Extensibility;
using Squirrel;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.ApplicationInsights.TelemetryConverters;
using Serilog.Sinks.SystemConsole.Themes;
using PelsaVik.Desktop.Common.DeepLinking;
using PelsaVik.ArcFMConnectivityEvaluator.Contracts;
using PelsaVik.Client.DeepLinking;

namespace PelsaVik.ArcFMConnectivityEvaluator;

public class App : Application
{
    internal const string PipeName = "ArcFMConnectivityEvaluator";
    private static Mutex _mutex;
    private bool _contentLoaded;
    public static string ServiceUri { get; private set; } = "net.pipe://localhost/geospatialACE";

    public App()
    {
        // Set current directory to base directory.
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        var deepLinkProvider = new DeepLinkProvider<DeepLinkArgs>();
        deepLinkProvider.ProcessDeepLinkArgs(Environment.GetCommandLineArgs());
        Log.Logger =
            new LoggerConfiguration()
                .ReadFrom.AppSettings()
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}", theme: AnsiConsoleTheme.Code)
                .WriteTo.ApplicationInsights(TelemetryConfiguration.CreateDefault(), new TraceTelemetryConverter())
                .CreateLogger();
        Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;

        var sessionId = Process.GetCurrentProcess().SessionId;
        _mutex = new Mutex(true, $"ArcFMConnectivityEvaluatorMutex-{sessionId}", out var instanceCreated);
        if (!instanceCreated)
        {
            if (deepLinkProvider.DeepLinkRequested)
            {
                var client = DeepLinkNamedPipeFactory.EstablishChannelToNamedPipe(App.PipeName);
                client.SendStartupArgs(new SendStartupArgsParameters { StartupArgs = { deepLinkProvider.DeepLinkArgs.RawArgs } });
            }

            Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ => { Environment.Exit(0); });
            return;
        }
        else
        {
            _mutex.ReleaseMutex();

            Current.Exit += Current_Exit;
            var bootstrapper = new Bootstrapper(Dispatcher, deepLinkProvider);
            Resources.Add("Bootstrapper", bootstrapper);
        }
    }

    public static void RestartApplication(string arguments)
    {
        _mutex?.Dispose();

        Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ =>
        {
            try
            {
                UpdateManager.RestartApp(arguments: arguments);
            }
            catch (Exception)
            {
                // The new copy starts first, since the shutdown's exit handler ends this process.
                System.Diagnostics.Process.Start(ResourceAssembly.Location, arguments);

                Current.Dispatcher.Invoke(() =>
                {
                    Current.Shutdown();
                });
            }
        });
    }

    private void Current_Exit(object sender, ExitEventArgs e)
    {
        _mutex?.Dispose();
        Environment.Exit(0);
    }

    private void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Application exception.");
        throw e.Exception;
    }

    /// <summary>
    /// InitializeComponent
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.0.0")]
    public void InitializeComponent() {
        if (_contentLoaded)
        {
            return;
        }
        _contentLoaded = true;
        System.Uri resourceLocater = new System.Uri("/PelsaVik.ArcFMConnectivityEvaluator;component/app.xaml", System.UriKind.Relative);

        System.Windows.Application.LoadComponent(this, resourceLocater);
    }

    /// <summary>
    /// Application Entry Point.
    /// </summary>
    [System.STAThreadAttribute()]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.0.0")]
    public static void Main() {
        App app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
