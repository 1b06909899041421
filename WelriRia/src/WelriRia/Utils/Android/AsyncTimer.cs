/*
 * Runs an action on a repeating schedule. It first waits startAfter, then runs the action once if
 * canExecute allows it; a null canExecute always allows. It then loops forever, waiting interval
 * before each later run and skipping runs that canExecute rejects. The loop ends only when the
 * token is cancelled, which cancels the returned task, or when the action throws. The interval
 * counts from the end of the previous run, so a 5 s interval with a 2 s action gives starts 7 s
 * apart.
 */
using WelriRia.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WelriRia.Utils.Android
{
    public class AsyncTimer : IAsyncTimer
    {
        public async Task ExecPeriodically(Action<CancellationToken> action, TimeSpan interval, TimeSpan startAfter, 
                                           Func<bool> canExecute = null, CancellationToken token = default(CancellationToken))
        {
            await Task.Delay(startAfter, token).ConfigureAwait(false);
            if (canExecute?.Invoke() ?? true)
            {
                // Only this first synchronous run goes through Task.Run; later runs call the
                // action directly on the thread the delay resumed on.
                await Task.Run(() => action(token), token).ConfigureAwait(false);
            }

            while (true)
            {
                await Task.Delay(interval, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();

                if (!(canExecute?.Invoke() ?? true))
                    continue;

                action(token);
            }
        }

        public async Task ExecPeriodically(Func<CancellationToken, Task> asyncAction, TimeSpan interval, TimeSpan startAfter, 
                                           Func<bool> canExecute = null, CancellationToken token = default(CancellationToken))
        {
            await Task.Delay(startAfter, token).ConfigureAwait(false);
            if (canExecute?.Invoke() ?? true)
            {
                // Each awaited run must finish before the next interval starts, so runs never
                // overlap.
                await asyncAction(token).ConfigureAwait(false);
            }

            while (true)
            {
                await Task.Delay(interval, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();

                if (!(canExecute?.Invoke() ?? true))
                    continue;

                await asyncAction(token).ConfigureAwait(false);
            }
        }
    }
}
