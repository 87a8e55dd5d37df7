using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dorveren.MobileX.Common.Lib;
using Dorveren.LN.WebClient.Bde;
using Dorveren.LN.WebClient;
using MessageType = Dorveren.LN.WebClient.Bde.MessageType;

namespace Dorveren.MobileX.Common
{
	/// <summary>
	/// Splits an error into a user-readable Message and a support-oriented InnerMessage.
	/// </summary>
	public class MessageResult
	{
		public string Message { get; private set; }
		public string InnerMessage { get; private set; }

		public static string GetMessage(object message)
		{
			return MessageResult.GetMessageResult(message).Message;
		}

		public static string GetInnerMessage(object message)
		{
			return MessageResult.GetMessageResult(message).InnerMessage;
		}

		/// <summary>
		/// Message and InnerMessage are always separated by a line break, even when InnerMessage is
		/// null.
		/// </summary>
		public static string GetMessageAndInnerMessage(object message)
		{
			MessageResult messageResult = MessageResult.GetMessageResult(message);

			StringBuilder sb = new StringBuilder(messageResult.Message);

			sb.AppendLine();

			sb.Append(messageResult.InnerMessage);

			return sb.ToString();
		}

		/// <summary>
		/// Break down the message into the user readable level, and and inner message
		/// readable by tech support or system administrator
		/// </summary>
		/// <param name="message">The object containing the message</param>
		/// <param name="allMessages">Whether to show all message levels in the inner message</param>
		/// <returns></returns>
		public static MessageResult GetMessageResult(object message, bool allMessages = false)
		{
			MessageResult messageResult = new MessageResult();

			if (message != null)
			{
				if (message is string)
				{
					string tempMessage = message as string;

					// The type check above already excludes null, so the UnknownError branch here
					// does not run.
					if (tempMessage != null)
					{
						messageResult.Message = tempMessage;
					}
					else
					{
						messageResult.Message = CommonAppCore.LabelDictionary["UnknownError"].LabelText;
					}
				}
				else if (message is MessageResult)
				{
					// An existing MessageResult is returned as the same instance, not a copy.
					messageResult = message as MessageResult;
				}
				else if (message is BaseMessage)
				{
					StringBuilder tmpMessages = new StringBuilder();
					StringBuilder tmpInnerMessages = new StringBuilder();

					BuildMessages(message as BaseMessage, tmpMessages, tmpInnerMessages, allMessages);

					messageResult.Message = tmpMessages.ToString();
					messageResult.InnerMessage = tmpInnerMessages.ToString();
				}
				else if (message is ServerException)
				{
					string messageText = null;
					string innerMessageText = null;
					ServerExceptionHelper.GetServerExceptionMessages((ServerException)message, ref messageText, ref innerMessageText);

					messageResult.Message = messageText;
					messageResult.InnerMessage = innerMessageText;
				}
				else if (message is AggregateException)
				{
					AggregateException ae = ((AggregateException)message);

					StringBuilder tmpInnerMessage = new StringBuilder();

					// Any NullReferenceException among flattened inner exceptions replaces the
					// text with the restart prompt; the aggregate text moves into the inner
					// message.
					int count = ae.Flatten().InnerExceptions.Where(x => x.GetType().Name.Equals("NullReferenceException")).Count();

					if (count > 0)
					{
						messageResult.Message = CommonAppCore.LabelDictionary["UnexpectedErrorRestart"].MessageText;

						tmpInnerMessage.Append(ae.Message).AppendLine();
					}
					else
					{
						messageResult.Message = ae.Message;
					}

					foreach (Exception ex in ae.Flatten().InnerExceptions)
					{
						ConstructInnerMessage(tmpInnerMessage, ex, allMessages);
					}

					messageResult.InnerMessage = tmpInnerMessage.ToString();
				}
				else if (message is NullReferenceException)
				{
					NullReferenceException nre = (NullReferenceException)message;

					// This uses MessageText, not LabelText, of the label entry.
					messageResult.Message = CommonAppCore.LabelDictionary["UnexpectedErrorRestart"].MessageText;
					messageResult.InnerMessage = nre.Message;

					StringBuilder sb = new StringBuilder();

					sb.Append(nre.Message).AppendLine();

					Exception currentException = nre.InnerException;

					currentException = ConstructInnerMessages(allMessages, sb, currentException);

					messageResult.InnerMessage = sb.ToString();
				}
				else if (message is Exception)
				{
					Exception exception = message as Exception;

					StringBuilder tmpInnerMessage = new StringBuilder();
					messageResult.Message = exception.Message;

					Exception innerException = exception.InnerException;

					innerException = ConstructInnerMessages(allMessages, tmpInnerMessage, innerException);

					messageResult.InnerMessage = tmpInnerMessage.ToString();
				}
			}

			// An empty string still counts as present; only when both parts are null is
			// UnknownError substituted.
			if (messageResult.Message == null && messageResult.InnerMessage == null)
			{
				messageResult.Message = CommonAppCore.LabelDictionary["UnknownError"].LabelText;
			}

			return messageResult;
		}

		/// <summary>
		/// Walks the inner-exception chain, stopping at the first exception with a blank message,
		/// so deeper exceptions past it are not reported.
		/// </summary>
		private static Exception ConstructInnerMessages(bool allMessages, StringBuilder tmpInnerMessage, Exception innerException)
		{
			while (innerException != null && !string.IsNullOrWhiteSpace(innerException.Message))
			{
				ConstructInnerMessage(tmpInnerMessage, innerException, allMessages);

				innerException = innerException.InnerException;
			}

			return innerException;
		}

		private static void ConstructInnerMessage(StringBuilder innerMessage, Exception innerException, bool allMessages)
		{
			// Recurses through GetMessageResult, so each inner exception gets its own
			// type-specific handling.
			MessageResult innerMessageResult = MessageResult.GetMessageResult(innerException, allMessages);

			innerMessage.Append(innerMessageResult.Message).AppendLine();
			innerMessage.Append(innerMessageResult.InnerMessage).AppendLine();
		}

		public static string GetFailedToLoadMessage(string nameOfBdeObjects)
		{
			var parameters = nameOfBdeObjects;

			return string.Format(CommonAppCore.LabelDictionary["FailedToLoad"].LabelText, parameters);
		}
		

		/// <summary>
		/// Because MessageStack can have multiple layers and may or may not have useful information,
		/// this function will create a nested dictionary of useful error messages (specifically builing it the message)
		/// </summary>
		/// <param name="baseMessage">BaseMessage we are construct message for (e.g. MessageStackEntry)</param>
		/// <param name="message">Accumulative message (e.g. Failed to send because...)</param>
		/// <param name="innerMessage">Accumulative details (e.g. Failed to send because... Because object does not exist... Because file not found... Because object is not created)</param>
		/// <param name="topMessage">Flag to indicate if this is the top level message. Ideally, there will only be a single top level message. Multiples means there are more serious issues with the data.</param>
		/// <param name="hasFunctionalErrorMessagesInTotalMessageStack">This flag indicates that on the very top level, current level does not have any functional error. In which case if someone sets allMessaages to false and one of the lower levels DOES have a real error, then we have to figure out which message you are actually trying to show.</param>
		private static void BuildMessages(BaseMessage baseMessage, StringBuilder message, StringBuilder innerMessage, bool allMessages, bool topMessage = true, bool hasFunctionalErrorMessagesInTotalMessageStack = true)
		{
			//If we are printing all messages OR this is a message source of an of a message, show full error.
			if (IsApplicableMessageToShow(baseMessage, topMessage, ref hasFunctionalErrorMessagesInTotalMessageStack))
			{
				if (baseMessage.MessageText != null)
				{
					message.Append(baseMessage.MessageText);
				}

				//
				// Message Codes to Ignore:
				//
				//		-12: (TOSH) Child RSM call <RSM for %1> of composite RSM caused error(s). (TOSH) 
				//			 <details> (TOSH) Execution terminated. Exception occured during execution.
				//  
				if (baseMessage.MessageCode != null && baseMessage.MessageCode != "-12")
				{
					message.Append(" (").Append(baseMessage.MessageCode).Append(")");
				}

				message.AppendLine();

				innerMessage.AppendLine();
				innerMessage.Append(CommonAppCore.LabelDictionary["MessageText"].LabelText).Append(": ").Append(baseMessage.MessageText); innerMessage.AppendLine();
				innerMessage.Append(CommonAppCore.LabelDictionary["MessageCode"].LabelText).Append(": ").Append(baseMessage.MessageCode); innerMessage.AppendLine();
				innerMessage.Append(CommonAppCore.LabelDictionary["MessageSource"].LabelText).Append(": ").Append(baseMessage.MessageSource); innerMessage.AppendLine();
				innerMessage.Append(CommonAppCore.LabelDictionary["MessageType"].LabelText).Append(": ").Append(baseMessage.MessageType.ToString()); innerMessage.AppendLine();
				innerMessage.Append("---------------------------------------");
			}
			//If we are showing all messages and this is a internal error, show inner error information.
			else if (allMessages)
			{
				innerMessage.AppendLine();
				innerMessage.Append(CommonAppCore.LabelDictionary["MessageText"].LabelText).Append(": ").Append(baseMessage.MessageText); innerMessage.AppendLine();
				innerMessage.Append(CommonAppCore.LabelDictionary["MessageCode"].LabelText).Append(": ").Append(baseMessage.MessageCode); innerMessage.AppendLine();
				innerMessage.Append(CommonAppCore.LabelDictionary["MessageSource"].LabelText).Append(": ").Append(baseMessage.MessageSource); innerMessage.AppendLine();
				innerMessage.Append(CommonAppCore.LabelDictionary["MessageType"].LabelText).Append(": ").Append(baseMessage.MessageType.ToString()); innerMessage.AppendLine();
				innerMessage.Append("---------------------------------------");
			}

			if (baseMessage.MessageDetails != null)
			{
				// Passing true as allMessages makes each child also print internal entries when
				// the top showed no functional error.
				bool childBecomesTopMessage = allMessages || !hasFunctionalErrorMessagesInTotalMessageStack;

				foreach (Message messageStackEntry in baseMessage.MessageDetails)
				{
					BuildMessages(messageStackEntry, message, innerMessage, childBecomesTopMessage, false, hasFunctionalErrorMessagesInTotalMessageStack);
				}
			}
		}

		/// <summary>
		/// Sets hasFunctionalErrorMessagesInTotalMessageStack as a side effect, only for the top
		/// message with children.
		/// </summary>
		private static bool IsApplicableMessageToShow(BaseMessage baseMessage, bool topMessage, ref bool hasFunctionalErrorMessagesInTotalMessageStack)
		{
			bool result = false;

			// This is top-level message, only then we have to check this (otherwise everything will be skipped)
			if (topMessage)
			{
				// This is the first message on the stack (and since it's a top message), if there are no messages underneath it, it's a good show
				if (baseMessage.MessageDetails.Count == 0)
				{
					result = true;
				}
				else
				{
					// Otherwise, see if there are messages underneath this message that have both..
					// - Message Source of "Application" or "Application Server"
					// - Message Type of Error.
					// If so, then show the ones with the messages containing the "Application" message source.
					hasFunctionalErrorMessagesInTotalMessageStack = MessageDetailsContainFunctionalErrorMessages(baseMessage.MessageDetails);
					result = !hasFunctionalErrorMessagesInTotalMessageStack;
				}
			}
			// Anything other than the top message, we should just check if the message itself has a functional message
			// If so, it will be displayed. If it's not one, it will be skipped.
			else
			{
				result = IsFunctionalErrorMessage(baseMessage);
			}

			return result;
		}

		/// <summary>
		/// Depth-first search that stops at the first functional error found at any depth.
		/// </summary>
		private static bool MessageDetailsContainFunctionalErrorMessages(List<Message> messageDetails)
		{
			bool foundFunctionalError = false;

			foreach (Message nestedMessage in messageDetails)
			{
				// No need to check this message any further
				if (IsFunctionalErrorMessage(nestedMessage))
				{
					foundFunctionalError = true;
					break;
				}

				// Check messages underneath this message (for functional messages)
				// until we find a good message
				if (nestedMessage.MessageDetails.Count > 0 && MessageDetailsContainFunctionalErrorMessages(nestedMessage.MessageDetails))
				{
					foundFunctionalError = true;
					break;
				}
			}

			return foundFunctionalError;
		}

		/// <summary>
		/// A functional error is an ERROR message with a code other than -12 whose source is exactly
		/// "Application" or "Application Server".
		/// </summary>
		private static bool IsFunctionalErrorMessage(BaseMessage baseMessage)
		{
			bool result = false;

			// In some instances, as sub-messages appear (and they come of Message Type error)
			if (baseMessage.MessageType == MessageType.ERROR && baseMessage.MessageCode != "-12")

			{
				// Check if there's a message with either of the source.
				if (baseMessage.MessageSource == "Application" || baseMessage.MessageSource == "Application Server")
				{
					result = true;
				}
			}

			return result;
		}

		/// <summary>
		/// Show difference between the Message and InnerMessage
		/// </summary>
		/// <returns>The to string.</returns>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(Message);

			sb.AppendLine();

			sb.Append(InnerMessage);

			return sb.ToString();
		}
	}
}
