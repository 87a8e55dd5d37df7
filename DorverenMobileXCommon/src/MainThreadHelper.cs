/*
 * Stores the delegate given to Initialize for running actions on the main thread.
 */
using System;

namespace Dorveren.MobileX.Common
{
	public class MainThreadHelper
	{
		public static Action<Action> InvokeOnMainThread;
		
		public static void Initialize(Action<Action> invokeOnMainThread)
		{
			InvokeOnMainThread = invokeOnMainThread;
		}
	}
}
