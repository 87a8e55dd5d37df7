using System.Collections.Generic;
using Dorveren.MobileX.Common.Entities;

namespace Dorveren.MobileX.Common
{
	public partial class PreLoginLabels : IPreLoginLabels
	{
		/// <summary>
		/// The labels shown before login, before the labels are read from LN. An app adds its own
		/// by overriding this. The common core brings none: until LN's labels are read, a label
		/// without a text shows its key.
		/// </summary>
		public virtual List<PreLoginLabel> GetLabels()
		{
			return new List<PreLoginLabel>();
		}

		/// <summary>
		/// Runs the per-language correction once for each fixed culture name below; a language not
		/// listed here is never corrected.
		/// </summary>
		internal static void CorrectPreLoginLabels(IDataConnection dataConnection)
		{
			PreLoginLabel.CorrectPreLoginLabels(dataConnection, "en-US");
			PreLoginLabel.CorrectPreLoginLabels(dataConnection, "nl-NL");
			PreLoginLabel.CorrectPreLoginLabels(dataConnection, "de-DE");
			PreLoginLabel.CorrectPreLoginLabels(dataConnection, "fr-FR");
			PreLoginLabel.CorrectPreLoginLabels(dataConnection, "es-ES");
			PreLoginLabel.CorrectPreLoginLabels(dataConnection, "it-IT");
			PreLoginLabel.CorrectPreLoginLabels(dataConnection, "pt-BR");
			PreLoginLabel.CorrectPreLoginLabels(dataConnection, "ja-JP");
			PreLoginLabel.CorrectPreLoginLabels(dataConnection, "ru-RU");
			PreLoginLabel.CorrectPreLoginLabels(dataConnection, "zh-Hans");
		}
	}
}
