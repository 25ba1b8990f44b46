using System.Threading.Tasks;
using Nito.Mvvm;

namespace PelsaVik.Client.Common
{
	/// <summary>
	///	MVVM helper interface.  Describes a class that has an async initialization 
	///  method that needs to run to completion.
	/// </summary>
	public interface IAsyncInitialization
	{
		/// <summary>
		/// The task that is the initialization task, used to trap exceptions/successful completion.  
		/// Should be the same as the property Task
		/// </summary>
		NotifyTask InitializationNotifier { get; }

		/// <summary>
		/// The task responsible for initialization.  Should be the same as the 
		/// property InitializationNotifier.Task
		/// </summary>
		Task Initialization { get; }
	}
}
