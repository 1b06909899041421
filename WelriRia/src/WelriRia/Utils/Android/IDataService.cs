/*
 * Reachability contract with a stored local reachability status, URL checks that report through
 * callbacks or a boolean result, and a download host lookup per guide id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.Webkit;

namespace WelriRia.Utils.Android
{
	public enum LocalReachabilityStatus
	{
		/// <summary>
		/// NotTested is zero, so a status that has never been set reads as not tested.
		/// </summary>
		NotTested,
		No,
		Yes
	}

	public interface IDataService
	{
		LocalReachabilityStatus LocalReachability { get; set; }
		Task CheckReachabilityAndContinueAsync(Action action);
		Task CheckUrlAsync(string url, Action onSuccess, Action<Exception> onFailure, CancellationToken token=default);
		Task<bool> CheckUrlAsync(string url, CancellationToken token = default);
		string GetDownloadHost(int guideId);
	}
}
