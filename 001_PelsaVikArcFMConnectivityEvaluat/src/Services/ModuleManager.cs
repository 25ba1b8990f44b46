/*
 * Exports the shared module manager; its constructor takes every exported module lazily with its
 * ordering metadata and hands the set unchanged to the base manager.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PelsaVik.Client.Common;
using PelsaVik.Desktop.Common.Interfaces;
using PelsaVik.Desktop.Common.Services;
using PelsaVik.Desktop.Common.Services.Implementation;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services;

[Export(typeof(IModuleManager)), PartCreationPolicy(CreationPolicy.Shared)]
internal sealed class ModuleManager : ModuleManagerBase
{
    [ImportingConstructor]
    public ModuleManager([ImportMany] IEnumerable<System.Lazy<IModule, IOrderable>> modules) : base(modules)
    {
    }
}
