/*
 * Turns a ServerException into a main line and an optional second line of message text. A
 * "reason:" text found in the server info becomes the main message, else the error's Message, else
 * the info itself. The info is kept as the second line only when the main message came from
 * somewhere else.
 */
using System.Text;
using System.Text.RegularExpressions;

using Dorveren.LN.WebClient;

namespace Dorveren.MobileX.Common
{
	public class ServerExceptionHelper
	{
		public static void AddServerErrorInfo(StringBuilder message, ServerException serverException)
		{
			string mainException = null;
			string subException = null;

			// When ServerError is null, both messages stay null, and only an empty line is
			// appended.
			GetServerExceptionMessages(serverException, ref mainException, ref subException);

			message.Append(mainException).AppendLine();

			if (!string.IsNullOrWhiteSpace(subException))
			{
				message.Append(subException).AppendLine();
			}
		}

		public static void GetServerExceptionMessages(ServerException serverException, ref string mainMessage, ref string subMessage)
		{
			if (serverException.ServerError != null)
			{
				string localMessage = GetReason(serverException);
				if (!string.IsNullOrWhiteSpace(localMessage))
				{
					mainMessage = localMessage;
				}
				else
				{
					mainMessage = serverException.ServerError.Message;
				}
				if (string.IsNullOrWhiteSpace(mainMessage))
				{
					mainMessage = serverException.ServerError.Info;
				}
				else
				{
					// When the main message fell back to the info, subMessage is left as the
					// caller passed it.
					subMessage = serverException.ServerError.Info;
				}
			}
		}

		private static string GetReason(ServerException serverException)
		{
			string reason = null;

			// Try to identify a reason out of Server info
			if (serverException.ServerError.Info != null)
			{
				// "." does not match a newline, so the match runs from "reason:" to the end of
				// that line. For example, "x reason: disk full\ny" gives " disk full", with its
				// leading space kept.
				var matches = Regex.Matches(serverException.ServerError.Info, @"reason:.*");
				if (matches.Count > 0)
				{
					reason = matches[0].Value;
					reason = reason.Replace("reason:", "");
					if (string.IsNullOrWhiteSpace(reason))
					{
						reason = null;
					}
				}
			}

			return reason;
		}
	}
}
