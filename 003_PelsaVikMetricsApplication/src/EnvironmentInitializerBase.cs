using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PelsaVik.Metrics.Application
{
    /// <summary>
    /// An abstract class that can be extended to provide an ITelemetryInitializer that initializes
    /// a few common properties.
    /// 
    /// Can be used on its own but also derive if you need to add more common properties
    /// </summary>
    public abstract class EnvironmentInitializerBase : CachingContentInitializer
    {
        protected EnvironmentInitializerBase(Guid? sessionId = null)
        {
            Add(s => s.Context.Device.OperatingSystem = RuntimeInformation.OSDescription);
            // With no sessionId, one random id is drawn here and shared by every telemetry item.
            var session = (sessionId ?? Guid.NewGuid()).ToString();
            Add(s => s.Context.Session.Id = session);
            AddProperty("Language", CultureInfo.CurrentUICulture.Name);
            // The entry assembly is read on each item; in hosts with no managed entry assembly
            // this delegate throws, and the base class only traces the error.
            Add(c => c.Context.Component.Version = Assembly.GetEntryAssembly().GetName().Version.ToString());
        }
    }
}
