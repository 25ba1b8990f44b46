using System.ComponentModel.Composition;
using Microsoft.ApplicationInsights.Extensibility;
using PelsaVik.Client.Auth.Contracts;
using PelsaVik.Metrics.Application;

namespace PelsaVik.ArcFMConnectivityEvaluator.Modules
{
    [Export(typeof(ITelemetryInitializer))]
    internal class EnvironmentInitializer : EnvironmentInitializerBase
    {
        [ImportingConstructor]
        public EnvironmentInitializer(IUserInfoProvider userInfoProvider) 
            : base(userInfoProvider.SessionId)
        {
            Add(s => { s.Context.User.Id = userInfoProvider?.User?.UserId; });
            Add(s => { s.Context.User.AccountId = userInfoProvider?.User?.TenantId; });

            #if DEBUG
                const bool isDebugBuild = true;
            #else
                const bool isDebugBuild = false;
            #endif
            
            AddProperty("IsDebugBuild", isDebugBuild.ToString());
        }
    }
}
