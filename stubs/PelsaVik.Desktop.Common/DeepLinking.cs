// Stand-in for the maker's deep linking libraries, PelsaVik.Client.DeepLinking and
// PelsaVik.Desktop.Common.DeepLinking (not available): reading a link, given as a
// SCHEME://action?name=value URI or as --name value switches on the command line, into the
// program's arguments type; the named pipe over which a second instance hands its arguments to
// the first; the module base that acts on links; and the URI scheme's registration.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Caliburn.Micro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelsaVik.Client.Common;
using PelsaVik.Client.DeepLinking;
using PelsaVik.Desktop.Common.Interfaces;
using Serilog;

namespace PelsaVik.Client.DeepLinking
{
    public interface IDeepLinkArgs
    {
        string[] RawArgs { get; set; }
        Uri RawUri { get; set; }
    }

    public interface IDeepLinkProvider<out T> where T : IDeepLinkArgs
    {
        bool DeepLinkRequested { get; }
        T DeepLinkArgs { get; }
    }

    public class DeepLinkProvider<T> : IDeepLinkProvider<T> where T : class, IDeepLinkArgs, new()
    {
        public bool DeepLinkRequested { get; private set; }

        public T DeepLinkArgs { get; private set; }

        /// <summary>
        /// Reads the first argument that is a URI with a scheme and host, or else the --name value
        /// and --name=value switches. Values are converted to the JSON property of that name.
        /// </summary>
        public void ProcessDeepLinkArgs(string[] args)
        {
            var values = new JObject();
            Uri uri = null;
            var link = args.Skip(1).FirstOrDefault(a => Uri.TryCreate(a.Trim(), UriKind.Absolute, out var u) && u.Scheme.Length > 1 && !u.IsFile);
            if (link != null)
            {
                uri = new Uri(link.Trim());
                var query = HttpUtility.ParseQueryString(uri.Query);
                foreach (var key in query.AllKeys.Where(k => k != null))
                    values[key] = query[key];
            }
            else
            {
                for (var i = 1; i < args.Length; i++)
                {
                    if (!args[i].StartsWith("--"))
                        continue;
                    var pair = args[i][2..].Split('=', 2);
                    values[pair[0]] = pair.Length == 2 ? pair[1] : i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
                }
            }

            DeepLinkRequested = values.Count > 0;
            DeepLinkArgs = DeepLinkRequested ? values.ToObject<T>(JsonSerializer.Create(new JsonSerializerSettings())) : new T();
            DeepLinkArgs.RawArgs = args;
            DeepLinkArgs.RawUri = uri;
        }
    }
}

namespace PelsaVik.Desktop.Common.DeepLinking
{
    public class SendStartupArgsParameters
    {
        public List<string[]> StartupArgs { get; } = new();
    }

    /// <summary>Takes the arguments that another instance of the program was started with.</summary>
    public interface IStartupArgsReceiver
    {
        Task ReceiveStartupArgs(string[] args);
    }

    public class DeepLinkPipeClient
    {
        private readonly string _pipeName;

        public DeepLinkPipeClient(string pipeName)
        {
            _pipeName = pipeName;
        }

        public void SendStartupArgs(SendStartupArgsParameters parameters)
        {
            using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out);
            pipe.Connect(5000);
            using var writer = new StreamWriter(pipe);
            foreach (var args in parameters.StartupArgs)
                writer.WriteLine(JsonConvert.SerializeObject(args));
        }
    }

    /// <summary>A named pipe over which each line is the JSON array of a second instance's arguments.</summary>
    public static class DeepLinkNamedPipeFactory
    {
        public static DeepLinkPipeClient EstablishChannelToNamedPipe(string pipeName) => new(pipeName);

        public static void StartNamedPipe(IStartupArgsReceiver receiver, string pipeName)
        {
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        await using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                        await pipe.WaitForConnectionAsync();
                        using var reader = new StreamReader(pipe);
                        while (await reader.ReadLineAsync() is { } line)
                            await receiver.ReceiveStartupArgs(JsonConvert.DeserializeObject<string[]>(line));
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "Deep link pipe {Pipe} failed", pipeName);
                        await Task.Delay(1000);
                    }
                }
            });
        }
    }

    /// <summary>Acts on the link the program was started with once the main window has loaded, and on each link another instance hands over.</summary>
    public abstract class DeepLinkProcessorModuleBase<T> : IModule, IShellLoadedModule, IStartupArgsReceiver where T : class, IDeepLinkArgs, new()
    {
        protected DeepLinkProcessorModuleBase(IDeepLinkProvider<T> deepLinkProvider, IEventAggregator eventAggregator)
        {
            DeepLinkProvider = deepLinkProvider;
        }

        protected IDeepLinkProvider<T> DeepLinkProvider { get; }

        protected abstract Task PerformDeepLinkAction(bool onShellLoaded);

        public Task OnShellLoaded(IShell shell) => DeepLinkProvider.DeepLinkRequested ? PerformDeepLinkAction(true) : Task.CompletedTask;

        public Task ReceiveStartupArgs(string[] args)
        {
            ((DeepLinkProvider<T>)DeepLinkProvider).ProcessDeepLinkArgs(args);
            return DeepLinkProvider.DeepLinkRequested ? PerformDeepLinkAction(false) : Task.CompletedTask;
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

    public static class UriSchemeRegister
    {
        /// <summary>On Windows, registers this program for the scheme's links for the current user, when it is not already.</summary>
        public static void CheckAndUpdateRegistry(string scheme)
        {
            if (!OperatingSystem.IsWindows())
                return;
            var command = $"\"{Environment.ProcessPath}\" \"%1\"";
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey($@"Software\Classes\{scheme}");
            using var open = key.CreateSubKey(@"shell\open\command");
            if ((string)open.GetValue(null) == command)
                return;
            key.SetValue(null, $"URL:{scheme}");
            key.SetValue("URL Protocol", string.Empty);
            open.SetValue(null, command);
        }
    }
}
