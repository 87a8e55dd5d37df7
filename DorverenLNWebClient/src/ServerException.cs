/*
 * Exception for server failures; one constructor keeps the error reply and reuses its message, the
 * other takes only text.
 */
namespace Dorveren.LN.WebClient
{
	using System;

	public class ServerException : Exception
	{
		public ErrorResponse ServerError { get; private set; }
		
		public ServerException(ErrorResponse error)
			: base(error.Message)
		{
			ServerError = error;
		}

		public ServerException(string message)
			: base(message)
		{
		}
	}
}
