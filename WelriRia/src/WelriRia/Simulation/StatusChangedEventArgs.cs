/*
 * Carries a status message and whether the work is complete; only code in the same assembly can
 * create one.
 */
using System;

namespace WelriRia.Simulation
{
    public class StatusChangedEventArgs : EventArgs
    {
        internal StatusChangedEventArgs(string message, bool isComplete)
        {
            Message = message;
            IsComplete = isComplete;
        }

        public string Message { get; private set; }
        public bool IsComplete { get; private set; }
    }
}
