/*
 * Keeps a single boolean DatabaseInfo setting that says whether labels need refreshing.
 * SetLabelUpdateNeeded creates or sets it, IsLabelUpdateNeeded reads it, and
 * OnLabelUpdateExecutedSuccessfully clears it after an update has run.
 */
using Dorveren.MobileX.Common.Entities;

namespace Dorveren.MobileX.Common
{
    class LabelUpdate : DatabaseInfo
    {
        private const string IS_LABEL_UPDATE_NEEDED_KEY = "IsLabelUpdateNeeded";

        public static bool IsLabelUpdateNeeded(IDataConnection dataConnection)
        {
            bool isLabelUpdated = false;
            var labelUpdateSetting = DatabaseInfo.Read(dataConnection, IS_LABEL_UPDATE_NEEDED_KEY);
            // A missing setting and a null BooleanValue both read as false.
            if (labelUpdateSetting != null)
            {
                isLabelUpdated = labelUpdateSetting.BooleanValue.GetValueOrDefault();
            }

            return isLabelUpdated;
        }

        public static void OnLabelUpdateExecutedSuccessfully(IDataConnection dataConnection)
        {
            var labelUpdateSetting = DatabaseInfo.Read(dataConnection, IS_LABEL_UPDATE_NEEDED_KEY);
            // With no stored setting there is nothing to clear, so nothing is written.
            if (labelUpdateSetting != null)
            {
                labelUpdateSetting.BooleanValue = false;
                labelUpdateSetting.Write(dataConnection);
            }
        }

        public static void SetLabelUpdateNeeded(IDataConnection dataConnection)
        {
            var labelUpdateSetting = DatabaseInfo.Read(dataConnection, IS_LABEL_UPDATE_NEEDED_KEY);
            // The setting is created on first use, so this is the only method here that can add
            // it.
            if (labelUpdateSetting == null)
            {
                labelUpdateSetting = Entity.New<DatabaseInfo>();
                labelUpdateSetting.Key = IS_LABEL_UPDATE_NEEDED_KEY;
            }
            labelUpdateSetting.BooleanValue = true;
            labelUpdateSetting.Write(dataConnection);
        }
    }
}
