/*
 * Pairs a setting group name with its translated display text, which is read from the shared label
 * dictionary under the name plus "SettingsGroup".
 */
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core
{
	public class SettingGroup
	{
		public SettingGroup() { }

		public SettingGroup(SettingGroupName name)
		{
			Name = name;
			TranslatedName = CommonAppCore.LabelDictionary[name.ToString() + "SettingsGroup"].LabelText;
		}

		public SettingGroupName Name { get; set; }
		public string TranslatedName { get; set; }
	}
}
