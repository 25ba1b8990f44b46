/*
 * Merges ErrorsChanged from every connected INotifyDataErrorInfo source into one ErrorsChanged
 * field, posted through the captured context. HasErrors is true when any source has errors.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace PelsaVik.Client.Common.Validation.Aggregation
{
	public class ErrorsChangedAggregator : AggregatorBase<INotifyDataErrorInfo>
	{
		/// <summary>
		/// Checks a snapshot of Sources; with no sources it is false.
		/// </summary>
		public bool HasErrors => Sources.ToArray().Any(x => x.HasErrors);

		public EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

		protected override void AddHandler(INotifyDataErrorInfo source)
		{
			source.ErrorsChanged += HandleErrorsChanged;
		}

		protected override void RemoveHandler(INotifyDataErrorInfo source)
		{
			source.ErrorsChanged -= HandleErrorsChanged;
		}

		public virtual void NotifyErrorsChanged(object sender, DataErrorsChangedEventArgs e)
		{
			var handler = ErrorsChanged;
			if (handler != null)
			{
				// Post returns at once; the handler runs later on the context, with the original
				// sender.
				SyncContext.Post(_ => handler(sender, e), null);
			}
		}

		private void HandleErrorsChanged(object sender, DataErrorsChangedEventArgs e)
		{
			NotifyErrorsChanged(sender, e);
		}
	}
}
