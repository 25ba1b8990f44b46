/*
 * View model for the "RightHeader" region that imports every IRightHeaderItem export, together
 * with its IOrderable metadata, and exposes them to the view as a bindable collection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PelsaVik.Desktop.Common.Composition;
using PelsaVik.Desktop.Common.Interfaces;

namespace PelsaVik.ArcFMConnectivityEvaluator.ViewModels
{
    [RegionViewModel("RightHeader")]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class RightHeaderViewModel
    {
        private readonly BindableCollectionBuilder<IRightHeaderItem, IOrderable> _builder;

        [ImportingConstructor]
        public RightHeaderViewModel([ImportMany] IEnumerable<Lazy<IRightHeaderItem, IOrderable>> items)
        {
            _builder = items.ToBuilder();
        }

        /// <summary>
        /// Each read asks the builder for its collection.
        /// </summary>
        public Caliburn.Micro.BindableCollection<IRightHeaderItem> Items => _builder.ToCollection();
    }
}
