/*
 * Exports a region manager built from every exported region and its metadata; NonShared creation
 * gives each importer its own instance instead of one shared one.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PelsaVik.Desktop.Common.Composition;
using PelsaVik.Desktop.Common.Services;
using PelsaVik.Desktop.Common.Services.Implementation;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services;

[Export(typeof(IRegionManager)), PartCreationPolicy(CreationPolicy.NonShared)]
internal sealed class RegionManager : RegionManagerBase
{
    [ImportingConstructor]
    public RegionManager([ImportMany] IEnumerable<System.Lazy<object, IRegionMetadata>> regions) : base(regions)
    {
    }
}
