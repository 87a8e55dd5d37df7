/*
 * Adds a "FieldService" label for each of ten language codes to the inherited pre-login label
 * list, all with the text "Mobile Service", so the key can be looked up before anyone has signed
 * in.
 */
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core
{
	public class FieldServicePreLoginLabels : PreLoginLabels
	{
		public override List<PreLoginLabel> GetLabels ()
		{
			// The base list is fetched first and then added to, so inherited labels keep their
			// positions and the new entries follow them.
			List<PreLoginLabel> labels = base.GetLabels ();
			// Holds the code for the next Add only; each pair of lines below sets it and then uses
			// it once.
			string language;

			language = "en-US";
			labels.Add (new PreLoginLabel { Language = language, Key = "FieldService", Text = "Mobile Service" });
			language = "nl-NL";
			labels.Add (new PreLoginLabel { Language = language, Key = "FieldService", Text = "Mobile Service" });
			language = "de-DE";
			labels.Add (new PreLoginLabel { Language = language, Key = "FieldService", Text = "Mobile Service" });
			language = "fr-FR";
			labels.Add (new PreLoginLabel { Language = language, Key = "FieldService", Text = "Mobile Service" });
			language = "es-ES";
			labels.Add (new PreLoginLabel { Language = language, Key = "FieldService", Text = "Mobile Service" });
			language = "it-IT";
			labels.Add (new PreLoginLabel { Language = language, Key = "FieldService", Text = "Mobile Service" });
			language = "pt-BR";
			labels.Add (new PreLoginLabel { Language = language, Key = "FieldService", Text = "Mobile Service" });
			language = "ja-JP";
			labels.Add (new PreLoginLabel { Language = language, Key = "FieldService", Text = "Mobile Service" });
			language = "ru-RU";
			labels.Add (new PreLoginLabel { Language = language, Key = "FieldService", Text = "Mobile Service" });
			language = "zh-Hans";
			labels.Add (new PreLoginLabel { Language = language, Key = "FieldService", Text = "Mobile Service" });

			return labels;
		}
	}
}
