/*
 * Base for aggregators that attach one handler to each of many sources and keep the connected
 * list. Subclasses supply the subscribe and unsubscribe steps and raise events through the
 * captured SynchronizationContext.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PelsaVik.Client.Common.Validation.Aggregation
{
	public abstract class AggregatorBase<TSource>
	{
		protected AggregatorBase()
		{
			SyncContext = SynchronizationContext.Current ?? new SynchronizationContext();
		}

		protected SynchronizationContext SyncContext { get; }
		public List<TSource> Sources { get; } = new List<TSource>();

		public void Connect(TSource source)
		{
			// Null and already-connected sources are skipped, so a handler is never attached
			// twice.
			if (source != null && !Sources.Contains(source))
			{
				AddHandler(source);
				Sources.Add(source);
			}
		}

		public void Disconnect(TSource source)
		{
			if (source != null)
			{
				Sources.Remove(source);
				RemoveHandler(source);
			}
		}

		public void DisconnectAll()
		{
			// Loops over a copy because Disconnect removes items from Sources.
			foreach (var source in Sources.ToArray())
			{
				Disconnect(source);
			}
		}

		protected abstract void AddHandler(TSource source);

		protected abstract void RemoveHandler(TSource source);
	}
}
