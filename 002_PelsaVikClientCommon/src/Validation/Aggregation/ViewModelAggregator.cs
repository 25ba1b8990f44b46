/*
 * Holds the three aggregators, so that one call connects an object to each of the property-change,
 * validation-error and async-initialization feeds it supports.
 */
namespace PelsaVik.Client.Common.Validation.Aggregation
{
	public class ViewModelAggregator
	{
		public ViewModelAggregator()
		{
			Changes = new PropertyChangedAggregator();
			Errors = new ErrorsChangedAggregator();
			Initialization = new InitializationAggregator();
		}

		public PropertyChangedAggregator Changes { get; }
		public ErrorsChangedAggregator Errors { get; }
		public InitializationAggregator Initialization { get; }

		public void Connect(object source)
		{
			// An as cast gives null when the object lacks that interface, and Connect ignores
			// null, so any object can be passed in.
			Changes.Connect(source as System.ComponentModel.INotifyPropertyChanged);
			Errors.Connect(source as System.ComponentModel.INotifyDataErrorInfo);
			Initialization.Connect(source as IAsyncInitialization);
		}

		public void Disconnect(object source)
		{
			Changes.Disconnect(source as System.ComponentModel.INotifyPropertyChanged);
			Errors.Disconnect(source as System.ComponentModel.INotifyDataErrorInfo);
			Initialization.Disconnect(source as IAsyncInitialization);
		}

		/// <summary>
		/// Empties every aggregator, including sources that were connected directly on just one of
		/// them.
		/// </summary>
		public void DisconnectAll()
		{
			Changes.DisconnectAll();
			Errors.DisconnectAll();
			Initialization.DisconnectAll();
		}
	}
}
