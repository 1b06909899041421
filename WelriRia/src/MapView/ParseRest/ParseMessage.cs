/*
 * Pairs a backend class name with a string-to-string property map; SendToParse posts the
 * Properties map as the JSON body of each queued message.
 */
using System.Collections.Generic;

namespace MapView.ParseRest
{
    public class ParseMessage
    {
        /// <summary>
        /// This is the ClassName in parse
        /// </summary>
        public string ClassName { get; private set; }

        public IDictionary<string, string> Properties { get; private set; }

        public ParseMessage(string className)
        {
            ClassName = className;
            Properties = new Dictionary<string, string>();
        }
    }
}
