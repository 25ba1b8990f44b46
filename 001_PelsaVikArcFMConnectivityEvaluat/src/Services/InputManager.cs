/*
 * Exposes the base input manager both as the shared input manager and as a named module that the
 * module manager imports.
 */
using System.ComponentModel.Composition;
using PelsaVik.Client.Common;
using PelsaVik.Desktop.Common;
using PelsaVik.Desktop.Common.Composition;
using PelsaVik.Desktop.Common.Services;
using PelsaVik.Desktop.Common.Services.Implementation;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services;

[Export(typeof(IInputManager)), PartCreationPolicy(CreationPolicy.Shared)]
[Export(typeof(IModule))]
[Name("InputManager"), Order("", "")]
internal sealed class InputManager : InputManagerBase
{
}
