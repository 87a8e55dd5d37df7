/*
 * Builds the serial history header from the logical keys in one pass: Initialize fills a
 * SerialHistoryInfoModel, derives the engineer list and the project, contract and warranty texts
 * from it, and then publishes the model through ModelInstance. Each property is read and written
 * through GetValue and SetValue under its own nameof key.
 */
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// Header information of a serial history selection: the order, activity or inspection info
    /// for the selected level, with the engineers, project, contract and warranty as display texts.
    /// Initialize loads at once, so the values can be read right after it.
    /// </summary>
    public class SerialHistoryInfoViewModel : DetailViewModel
    {
        public void Initialize(ISerialHistoryInfoLogicalKeys logicalKeys)
        {
            // The texts below read OrderInfo and ActivityInfo, so the model is initialized with
            // the same keys before any of them is derived.
            var model = new SerialHistoryInfoModel();
            model.Initialize(logicalKeys);

            // Engineers are assigned at order and activity level only.
            if (logicalKeys.SelectionLevel == SerialHistorySelectionLevel.Order || logicalKeys.SelectionLevel == SerialHistorySelectionLevel.Activity)
            {
                // Names are joined in the order the engineers model returns them: two engineers A
                // and B give "A, B", and no engineers give an empty string. At other levels
                // EngineerNames is not assigned and keeps its earlier value.
                EngineerNames = string.Join(", ", SerialHistoryEngineersModel.GetSerialHistoryServiceEngineers(logicalKeys).Select(x => x.ServiceEngineerName));
            }

            if (model.OrderInfo != null)
            {
                // Without order info the project text is left unassigned rather than cleared; the
                // contract and warranty texts below follow the same rule.
                ProjectDisplayText = Model.ComposeReadableIdentifier("Project", model.OrderInfo.ProjectCode, model.OrderInfo.ProjectDescription);
            }

            // The null-conditional check covers both a missing ActivityInfo and an activity that
            // has no contract.
            if (model.ActivityInfo?.Contract != null)
            {
                ContractDisplayText = Model.ComposeReadableIdentifier("Contract", model.ActivityInfo.Contract.Code, model.ActivityInfo.Contract.Description);
            }

            if (model.ActivityInfo?.Warranty != null)
            {
                WarrantyDisplayText = Model.ComposeReadableIdentifier("Warranty", model.ActivityInfo.Warranty.Code, model.ActivityInfo.Warranty.Description);
            }

            // Assigned last, so anything bound through ModelInstance gets the model only after all
            // derived texts are set.
            ModelInstance = model;
        }

        public SerialHistoryInfoModel ModelInstance
        {
            get { return GetValue<SerialHistoryInfoModel>(nameof(ModelInstance)); }
            set { SetValue(nameof(ModelInstance), value); }
        }

        public string EngineerNames
        {
            get { return GetValue<string>(nameof(EngineerNames)); }
            set { SetValue(nameof(EngineerNames), value); }
        }

        public string ProjectDisplayText
        {
            get { return GetValue<string>(nameof(ProjectDisplayText)); }
            set { SetValue(nameof(ProjectDisplayText), value); }
        }

        public string ContractDisplayText
        {
            get { return GetValue<string>(nameof(ContractDisplayText)); }
            set { SetValue(nameof(ContractDisplayText), value); }
        }

        public string WarrantyDisplayText
        {
            get { return GetValue<string>(nameof(WarrantyDisplayText)); }
            set { SetValue(nameof(WarrantyDisplayText), value); }
        }
    }
}
