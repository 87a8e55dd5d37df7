/*
 * Authentication choices, plus a callback delegate that takes a state object.
 */
using System;
using System.Threading;

namespace Dorveren.LN.WebClient{
	public enum AuthenticationType{ BASIC, OAUTH2 }

	delegate void TimerCallback(Object state);
}
