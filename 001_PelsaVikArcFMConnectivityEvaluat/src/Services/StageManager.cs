/*
 * Exports the shared stage manager; its constructor hands the input manager and every exported
 * stage, loaded lazily with its name metadata, to the base manager.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PelsaVik.Desktop.Common.Interfaces;
using PelsaVik.Desktop.Common.Services;
using PelsaVik.Desktop.Common.Services.Implementation;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services;

[Export(typeof(IStageManager)), PartCreationPolicy(CreationPolicy.Shared)]
internal sealed class StageManager : StageManagerBase
{
    [ImportingConstructor]
    public StageManager(IInputManager inputManager, [ImportMany] IEnumerable<System.Lazy<IStage, INamed>> stages) : base(inputManager, stages)
    {
    }
}
