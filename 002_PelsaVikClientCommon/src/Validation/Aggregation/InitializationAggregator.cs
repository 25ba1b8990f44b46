/*
 * Watches the NotifyTask of each connected IAsyncInitialization. It forwards their PropertyChanged
 * notifications as a single event posted to the captured context, and reports whether every
 * initialization has completed, or completed successfully.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace PelsaVik.Client.Common.Validation.Aggregation
{
	public class InitializationAggregator : AggregatorBase<IAsyncInitialization>
	{
		/// <summary>
		/// All() over an empty set is true, so with no sources connected both properties report
		/// true.
		/// </summary>
		public bool AllSuccessfullyCompleted => Sources.ToArray().All(x => x.InitializationNotifier.IsSuccessfullyCompleted);

		public bool AllCompleted => Sources.ToArray().All(x => x.InitializationNotifier.IsCompleted);

		public EventHandler<PropertyChangedEventArgs> PropertyChanged;

		protected override void AddHandler(IAsyncInitialization source)
		{
			// Subscribes to the notifier rather than the source, so what gets forwarded are
			// changes in the initialization task's state.
			source.InitializationNotifier.PropertyChanged += HandlePropertyChanged;
		}

		protected override void RemoveHandler(IAsyncInitialization source)
		{
			source.InitializationNotifier.PropertyChanged -= HandlePropertyChanged;
		}

		public virtual void NotifyPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var handler = PropertyChanged;
			if (handler != null)
			{
				SyncContext.Post(_ => handler(sender, e), null);
			}
		}

		private void HandlePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			NotifyPropertyChanged(sender, e);
		}
	}
}
