/*
 * Event arguments that carry one ParseEventType, set once by the constructor.
 */
using System;

namespace MapView.Data
{
    public class ParseEventArgs : EventArgs
    {
        public ParseEventType ParseEventType { get; private set; }

        public ParseEventArgs(ParseEventType eventType)
        {
            ParseEventType = eventType;
        }
    }
}
