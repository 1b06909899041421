/*
 * Sends an exception summary to App Center Analytics as a named event with string properties.
 */
using Microsoft.AppCenter.Analytics;

using System;
using System.Collections.Generic;

namespace MapView.Utils
{
	internal class AnalyticsUtils
	{
		public static void LogToInsight (Exception ex, string fileName, string methodName, string issue)
		{
			var exceptionMessage = ex != null ? ex.Message : "No exception";
			var exceptionDict = new Dictionary<string, string> ();
			exceptionDict.Add ("Exception", ex != null ? ex.Message : "No exception");
			exceptionDict.Add ("Filename", fileName);
			exceptionDict.Add ("Where", methodName);
			exceptionDict.Add ("Issue", issue);

			// The event name is the exception message, or "No exception" when ex is null.
			Analytics.TrackEvent (exceptionMessage, exceptionDict);
		}

		public static void LogToInsight (Exception ex, Dictionary<string, string> dict)
		{
			// ex must be non-null, because its Message becomes the event name.
			Analytics.TrackEvent (ex.Message, dict);
		}
	}
}
