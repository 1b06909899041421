/*
 * Contract to start and stop local server checks, with an optional canExecute predicate.
 */
using System;

namespace WelriRia.Services
{
	public interface ILocalServerCheckServiceDroid
	{
		bool IsActive { get; }
		void StartChecking(Func<bool> canExecute = null);
		void StopChecking();
	}
}
