/*
 * Builds a display string for an entity from its code and its description, using one of four
 * layouts. The layout and the separator are each settled in three steps: the value passed in, else
 * the app's per-entity-type delegate on CommonAppCore, else the profile environment settings. The
 * constructor settles both once and keeps them for the instance Compose. The static Compose
 * settles them again on every call. Code and description are trimmed before they are combined.
 */
using System;
using System.Text;

using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.Common
{
	public class ReadableIndentifierComposer
	{
		private string _entityType;
		private ReadableIdentifierType _readableIdentifierType;
		private string _separator;

		public ReadableIndentifierComposer(string entityType, ReadableIdentifierType readableIdentifierType = ReadableIdentifierType.Undefined, string separator = null)
		{
			_entityType = entityType;
			_readableIdentifierType = EstablishReadableIdentifierType(_entityType, readableIdentifierType);
			_separator = EstablishSeparator(_entityType, separator);
		}

		public ReadableIdentifierType ReadableIdentifierType
		{
			get { return _readableIdentifierType; }
		}

		public string Compose(string code, string description)
		{
			return Compose(_readableIdentifierType, _separator, code, description);
		}

		public static string Compose(string entityType, string code, string description, ReadableIdentifierType customReadableIdentifierType = ReadableIdentifierType.Undefined, string customSeparator = null)
		{
			ReadableIdentifierType establishedReadableIdentifierType = EstablishReadableIdentifierType(entityType, customReadableIdentifierType);
			string establishedSeparator = EstablishSeparator(entityType, customSeparator);

			return Compose(establishedReadableIdentifierType, establishedSeparator, code, description);
		}

		/// <summary>
		/// Compose identifier from two strings
		/// <br />
		/// Already trim code and description
		/// </summary>
		private static string Compose(ReadableIdentifierType readableIdentifierType, string separator, string code, string description)
		{
			string identifier = "";

			// A null code or description stays null rather than becoming empty, so the Code layout
			// can return null.
			string trimmedCode = code == null ? null : code.Trim();
			string trimmedDescription = description == null ? null : description.Trim();

			switch (readableIdentifierType)
			{
				case ReadableIdentifierType.CodeAndDescription:
					identifier = ComposeIdentifierString(trimmedCode, trimmedDescription, separator);
					break;

				case ReadableIdentifierType.DescriptionAndCode:
					identifier = ComposeIdentifierString(trimmedDescription, trimmedCode, separator);
					break;

				case ReadableIdentifierType.Code:
					identifier = trimmedCode;
					break;

				case ReadableIdentifierType.DescriptionDefaultToCode:
				default:
					// Undefined and any value not listed above also land here. The description is
					// used if it still has text after trimming, otherwise the code. For example,
					// code "A1" with description "  " gives "A1".
					identifier = string.IsNullOrEmpty(trimmedDescription) ? trimmedCode : trimmedDescription;
					break;
			}

			return identifier;
		}

		private static string ComposeIdentifierString(string mainText, string supportingText, string separator)
		{
			// A separator with no surrounding whitespace gets spaces added around it. With "-",
			// code "A1" and description "Widget", the result is "A1 - Widget". A separator that
			// already holds spaces, such as " - ", is appended as given.
			bool trimSeparator = separator == null || separator == separator.Trim();
			string ContraSeparator = GetContraSeparator(separator);

			StringBuilder stringBuilder = new StringBuilder();

			stringBuilder.Append(mainText);
			// An empty supporting text leaves only the main text, with no separator.
			if (!string.IsNullOrEmpty(supportingText))
			{
				if (!string.IsNullOrEmpty(mainText))
				{
					if (trimSeparator)
						stringBuilder.Append(" ");
					if (separator != null)
						stringBuilder.Append(separator);
				}

				// A bracket separator gets no space before the supporting text. With "(", the
				// result is "A1 (Widget)".
				if (trimSeparator && ContraSeparator == null)
					stringBuilder.Append(" ");

				stringBuilder.Append(supportingText);

				// The closing bracket is added only when main text is present, matching the
				// opening bracket added above under the same condition.
				if (!string.IsNullOrEmpty(mainText) && ContraSeparator != null)
					stringBuilder.Append(ContraSeparator);
			}

			return stringBuilder.ToString();
		}

		/// <summary>
		/// Maps an opening bracket to its closing one. Any other separator gives null, which means
		/// there is no closing text.
		/// </summary>
		private static string GetContraSeparator(string separator)
		{
			switch (separator)
			{
				case "(":
					return ")";
				case "[":
					return "]";
				case "{":
					return "}";
				case "<":
					return ">";
				default:
					return null;
			}
		}

		private static ReadableIdentifierType EstablishReadableIdentifierType(string entityType, ReadableIdentifierType customReadableIdentifierType)
		{
			// 1. Use passed customReadableIdentifierType
			ReadableIdentifierType establishedType = customReadableIdentifierType;

			// 2. If customReadableIdentifierType is not defined => app can establish/override
			if (establishedType == ReadableIdentifierType.Undefined && CommonAppCore.AppEntityReadableIdentifierType != null)
			{
				// The app delegate may itself return Undefined, and the settings value is then
				// used.
				establishedType = CommonAppCore.AppEntityReadableIdentifierType(entityType);
			}

			// 3. If app setting is not defined => use type from SyncInfo Settings
			if (establishedType == ReadableIdentifierType.Undefined)
			{
				// The settings value is used as it is. If it is Undefined too, Compose falls to
				// its default branch.
				establishedType = CommonAppCore.CommonProfileEnvironmentSettings.ReadableIdentifier;
			}

			return establishedType;
		}

		private static string EstablishSeparator(string entityType, string customSeparator)
		{
			// 1. Use passed customSeparator
			string establishedSparator = customSeparator;

			// 2. If customSeparator is not defined => app can establish/override
			if (establishedSparator == null && CommonAppCore.AppEntityReadableIdentifierSeparator != null)
			{
				// A null from the app delegate falls through to the settings separator.
				establishedSparator = CommonAppCore.AppEntityReadableIdentifierSeparator(entityType);
			}

			// 3. If app setting is not defined => use separator from SyncInfo Settings
			if (establishedSparator == null)
			{
				establishedSparator = CommonAppCore.CommonProfileEnvironmentSettings.DefaultIdentifierSeparator;
			}

			return establishedSparator;
		}
	}
}
