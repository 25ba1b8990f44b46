// Stand-in for an Azure Service Bus namespace: starts it on 127.0.0.1 at the port given on the
// command line (a free one when none is given), prints its connection string and runs until
// stopped.
using System;
using System.Threading;
using ServiceBusNamespace;

var port = args.Length > 0 ? int.Parse(args[0]) : 0;
using var host = ServiceBusNamespaceHost.Start(port);
Console.WriteLine(host.ConnectionString);
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
stop.Wait();
