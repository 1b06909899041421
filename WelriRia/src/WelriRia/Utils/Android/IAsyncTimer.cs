/*
 * Periodic execution contract with overloads for synchronous and task-returning actions, each
 * given an interval, a start delay, an optional canExecute predicate and a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.Widget;
using MapView.Utils;

namespace WelriRia.Utils.Android
{
	public interface IAsyncTimer
	{
		Task ExecPeriodically(Action<CancellationToken> action, TimeSpan interval, TimeSpan startAfter, Func<bool> canExecute = null, CancellationToken token=default);
		Task ExecPeriodically(Func<CancellationToken, Task> asyncAction, TimeSpan interval, TimeSpan startAfter, Func<bool> canExecute = null, CancellationToken token = default);
	}


}
