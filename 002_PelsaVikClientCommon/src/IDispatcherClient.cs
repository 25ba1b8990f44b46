/*
 * Declares how callers run work on a UI dispatcher thread: check access, run synchronously, queue
 * it with an optional delay, or await its result.
 */
using System;
using System.Threading.Tasks;

namespace PelsaVik.Client.Common
{
	public interface IDispatcherClient
	{
		bool CheckAccess();

		T Invoke<T>(Func<T> func);

		void Invoke(Action action);

		void BeginInvoke(Action action);

		void BeginInvoke(Action action, int delay);

		Task<T> InvokeAsync<T>(Func<T> func);

		Task InvokeAsync(Action action);
	}
}
