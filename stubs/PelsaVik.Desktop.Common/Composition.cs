// Stand-in for the composition helpers of the maker's PelsaVik.Desktop.Common (not available):
// the MEF metadata that names, orders and places parts, and the ordering of ordered parts.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using Caliburn.Micro;
using PelsaVik.Desktop.Common.Interfaces;

namespace PelsaVik.Desktop.Common.Interfaces
{
    public interface INamed
    {
        [DefaultValue(null)] string Name { get; }
    }

    /// <summary>Where a part goes among its kind: after and before named parts, or by priority.</summary>
    public interface IOrderable : INamed
    {
        [DefaultValue(null)] string After { get; }
        [DefaultValue(null)] string Before { get; }
        [DefaultValue(int.MaxValue)] int Priority { get; }
    }
}

namespace PelsaVik.Desktop.Common.Composition
{
    public interface IRegionMetadata
    {
        string RegionName { get; }
    }

    [MetadataAttribute, AttributeUsage(AttributeTargets.Class)]
    public sealed class NameAttribute : Attribute
    {
        public NameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [MetadataAttribute, AttributeUsage(AttributeTargets.Class)]
    public sealed class OrderAttribute : Attribute
    {
        public OrderAttribute() : this(null, null)
        {
        }

        public OrderAttribute(string after, string before)
        {
            After = string.IsNullOrEmpty(after) ? null : after;
            Before = string.IsNullOrEmpty(before) ? null : before;
            Priority = int.MaxValue;
        }

        [Obsolete("Order by the parts' names.")]
        public OrderAttribute(int priority) : this(null, null)
        {
            Priority = priority;
        }

        public string After { get; }
        public string Before { get; }
        public int Priority { get; }
    }

    /// <summary>Exports the view model as the content of the named region.</summary>
    [MetadataAttribute, AttributeUsage(AttributeTargets.Class)]
    public sealed class RegionViewModelAttribute : ExportAttribute
    {
        public RegionViewModelAttribute(string regionName) : base(typeof(object))
        {
            RegionName = regionName;
        }

        public string RegionName { get; }
    }

    public static class AppStartup
    {
        [Obsolete("Order modules by their names.")]
        public static class Priority
        {
            public const int Metrics = 0;
            public const int DeepLink = 100;
        }
    }

    /// <summary>Puts parts in order: by priority, then so that each comes after and before the parts it names.</summary>
    public class BindableCollectionBuilder<T, TMetadata> where TMetadata : IOrderable
    {
        private readonly List<Lazy<T, TMetadata>> _parts;

        public BindableCollectionBuilder(IEnumerable<Lazy<T, TMetadata>> parts)
        {
            _parts = parts.OrderBy(p => p.Metadata.Priority).ToList();
        }

        public IEnumerable<Lazy<T, TMetadata>> Ordered()
        {
            var remaining = new List<Lazy<T, TMetadata>>(_parts);
            var result = new List<Lazy<T, TMetadata>>();
            while (remaining.Count > 0)
            {
                // The first part that no remaining part must precede; a cycle takes the first part.
                var next = remaining.FirstOrDefault(p => !remaining.Any(o => o != p && MustPrecede(o, p))) ?? remaining[0];
                remaining.Remove(next);
                result.Add(next);
            }

            return result;
        }

        public BindableCollection<T> ToCollection() => new(Ordered().Select(p => p.Value));

        private static bool MustPrecede(Lazy<T, TMetadata> first, Lazy<T, TMetadata> second) =>
            (second.Metadata.After != null && second.Metadata.After == first.Metadata.Name) ||
            (first.Metadata.Before != null && first.Metadata.Before == second.Metadata.Name);
    }

    public static class BindableCollectionBuilderExtensions
    {
        public static BindableCollectionBuilder<T, TMetadata> ToBuilder<T, TMetadata>(this IEnumerable<Lazy<T, TMetadata>> parts) where TMetadata : IOrderable =>
            new(parts);
    }
}
