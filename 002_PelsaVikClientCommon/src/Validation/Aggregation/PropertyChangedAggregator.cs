/*
 * Merges PropertyChanged from every connected source into one PropertyChanged field. The field is
 * raised through the captured SynchronizationContext, keeping the original sender.
 */
using System;
using System.ComponentModel;

namespace PelsaVik.Client.Common.Validation.Aggregation
{
	public class PropertyChangedAggregator : AggregatorBase<INotifyPropertyChanged>
	{
		public EventHandler<PropertyChangedEventArgs> PropertyChanged;

		protected override void AddHandler(INotifyPropertyChanged source)
		{
			source.PropertyChanged += HandlePropertyChanged;
		}

		protected override void RemoveHandler(INotifyPropertyChanged source)
		{
			source.PropertyChanged -= HandlePropertyChanged;
		}

		public virtual void NotifyPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var handler = PropertyChanged;
			if (handler != null)
			{
				// Queued rather than called directly, so subscribers run on the context captured
				// at construction.
				SyncContext.Post(_ => handler(sender, e), null);
			}
		}

		private void HandlePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			NotifyPropertyChanged(sender, e);
		}
	}
}
