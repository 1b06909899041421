/*
 * Timer contract that calls a parameterless PerformAction; Start takes a double interval, and the
 * repeating variant takes a TimeSpan.
 */
using System;

namespace MapView.Utils
{
    public interface IAppTimer
    {
        void Start(double interval, PerformAction action);
        void StartRepeatingScheduledTimer(TimeSpan interval, PerformAction action);
        void Stop();
    }
    public delegate void PerformAction();
}
