/*
 * Flattens one serial-history order list item into string-keyed dictionaries. GetDocumentData
 * yields a single header record, GetActivities yields one record per activity, and the material,
 * labor, inspection, other-cost and note methods yield one record per sub-item of the matching
 * group type. Values come mostly from the wrapped order item and its activity and sub-item view
 * models. Fresh SerialHistoryInfoViewModel instances fill in the rest, each initialized with a
 * private keys object that names a Pk and a selection level. The only state is the order passed to
 * the constructor, so the methods can be called in any order and repeatedly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;

public class SerialHistoryOrderReportViewModel : SerialHistoryReportViewModel
{
    /// <summary>
    /// The order item every method reads from, set once in the constructor and never replaced; a
    /// null order is not rejected here and only fails when a member is first dereferenced.
    /// </summary>
    SerialHistoryListItemViewModel _order;

    public SerialHistoryOrderReportViewModel(SerialHistoryListItemViewModel order)
    {
        _order = order;
    }

    public string OrderNumber
    { get { return _order.OrderCode; } }

    #region BaseMethodsandProperties

    /// <summary>
    /// Appends the current DateTime.Now tick count to the order code, so two reads give different
    /// identifiers: order code "SO100" read twice yields two strings sharing that prefix but
    /// differing in their trailing digits.
    /// </summary>
    public override string ReportIdentifier
    { get { return _order.OrderCode + DateTime.Now.Ticks.ToString(); } }

    public override void Dispose()
    {
        
    }

    #endregion

    /// <summary>
    /// Builds the header record from seven values copied from the order item, then three read from
    /// a SerialHistoryInfoViewModel initialized at order level for this order's Pk. Every key is
    /// distinct, so the Add calls after the initializer cannot collide, whereas adding an existing
    /// key would throw.
    /// </summary>
    public Dictionary<string, object> GetDocumentData()
    {
        Dictionary<string, object> data = new Dictionary<string, object>()
        {
            { "OrderTypeDisplayValue", _order.OrderTypeDisplayValue},
            { "OrderCode", _order.OrderCode},
            { "OrderPlannedStartTimeDisplayValue", _order.OrderPlannedStartTimeDisplayValue},
            { "SoldToBusinessPartnerNameDisplayValue", _order.SoldToBusinessPartnerNameDisplayValue},
            { "ItemDisplayValue", _order.ItemDisplayValue},
            { "SerializedItemDisplayValue", _order.SerializedItemDisplayValue},
            { "ServiceTypeNameDisplayValue", _order.ServiceTypeNameDisplayValue}
        };

        SerialHistoryInfoViewModel vm = new SerialHistoryInfoViewModel();
        // SubItemType is not set here and keeps its default value, since the selection is at order
        // level.
        SerialHistoryInfoLogicalKeys keys = new SerialHistoryInfoLogicalKeys()
        {
            SelectedPk = _order.Pk,
            SelectionLevel = SerialHistorySelectionLevel.Order
        };

        // The three reads below come after Initialize, which is the only place the keys are handed
        // to the info view model.
        vm.Initialize(keys);

        data.Add("ProjectDisplayValue", vm.ProjectDisplayText);
        data.Add("ServiceEngineers", vm.EngineerNames);
        data.Add("OrderText", vm.ModelInstance.OrderInfo.OrderText);

        return data;
    }

    /// <summary>
    /// Produces one record per activity, in the order SerialHistoryActivities enumerates them, and
    /// an empty list when the order has none. Each activity costs one extra
    /// SerialHistoryInfoViewModel initialization at activity level to fetch engineer names,
    /// activity text, contract and warranty.
    /// </summary>
    public List<Dictionary<string, object>> GetActivities()
    {
        List<Dictionary<string, object>> activitiesData = new List<Dictionary<string, object>>();

        foreach (SerialHistoryActivityItemViewModel vm in _order.SerialHistoryActivities)
        {
            Dictionary<string, object> activityData = new Dictionary<string, object>();

            activityData.Add("ActivityPlannedStartTimeDisplayValue", vm.ActivityPlannedStartTimeDisplayValue);
            activityData.Add("ActivityDescription", vm.ModelInstance.ActivityDescription);
            activityData.Add("ServiceEngineerName", vm.ModelInstance.ServiceEngineerName);
            activityData.Add("ItemDisplayValue", vm.ItemDisplayValue);
            activityData.Add("SerializedItemDisplayValue", vm.SerializedItemDisplayValue);

            SerialHistoryInfoViewModel info = new SerialHistoryInfoViewModel();

            SerialHistoryInfoLogicalKeys keys = new SerialHistoryInfoLogicalKeys()
            {
                SelectedPk = vm.Pk,
                SelectionLevel = SerialHistorySelectionLevel.Activity
            };

            info.Initialize(keys);

            activityData.Add("ServiceEngineers", info.EngineerNames);
            activityData.Add("ActivityText", info.ModelInstance.ActivityInfo.ActivityText);
            activityData.Add("ContractDisplayValue", info.ContractDisplayText);
            activityData.Add("WarrantyDisplayValue", info.WarrantyDisplayText);
            // filterKey holds the activity's Pk, the same value the detail methods compare against
            // activityPk, so passing it back as activityPk yields only that activity's rows.
            activityData.Add("filterKey", vm.Pk);

            activitiesData.Add(activityData);
        }

        return activitiesData;
    }

    /// <summary>
    /// Collects material-cost rows across activities: when activityPk is null, empty or whitespace
    /// every activity is included, otherwise only activities whose Pk equals it exactly. Rows from
    /// all matching groups go into one flat list, activity by activity, so with activities A1 and
    /// A2 each holding one material line, activityPk "A1" yields one row and "" yields two.
    /// </summary>
    public List<Dictionary<string, object>> GetMaterialCost(string activityPk, Dictionary<string, object> documentFields, string detailString)
    {
        List<Dictionary<string, object>> data = new List<Dictionary<string, object>>();

        foreach (SerialHistoryActivityItemViewModel vm in _order.SerialHistoryActivities.Where(x =>
                                                                                               x.Pk == activityPk || 
                                                                                               string.IsNullOrWhiteSpace(activityPk)))
        {
            // Only groups tagged MaterialCost contribute; an activity with several such groups
            // adds the lines of each.
            foreach (SerialHistoryActivitySubItemGroupViewModel groupItem in vm.SerialHistoryActivitySubItemGroupList.Where(x => x.SerialHistorySubItemType == SerialHistorySubItemType.MaterialCost))
            {
                foreach (SerialHistoryActivitySubItemViewModel subVM in groupItem.SerialHistoryActivitySubItemList)
                {
                    Dictionary<string, object> materialData = new Dictionary<string, object>();

                    materialData.Add("MaterialItemDisplayValue", subVM.ItemDisplayValue);
                    materialData.Add("SerializedItemDisplayValue", subVM.SerializedItemDisplayValue);
                    materialData.Add("ActualQuantityDisplayValue", subVM.ActualQuantityDisplayValue);
                    materialData.Add("SourceGroup", subVM.SourceGroupText);

                    data.Add(materialData);
                }
            }
        }

        return data;
    }

    /// <summary>
    /// Same activity filter and flattening as GetMaterialCost, restricted to LaborCost groups, with
    /// each row carrying only the service task and actual duration.
    /// </summary>
    public List<Dictionary<string, object>> GetLaborCost(string activityPk, Dictionary<string, object> documentFields, string detailString)
    {
        List<Dictionary<string, object>> data = new List<Dictionary<string, object>>();

        foreach (SerialHistoryActivityItemViewModel vm in _order.SerialHistoryActivities.Where(x =>
                                                                                               x.Pk == activityPk ||
                                                                                               string.IsNullOrWhiteSpace(activityPk)))
        {
            foreach (SerialHistoryActivitySubItemGroupViewModel groupItem in vm.SerialHistoryActivitySubItemGroupList.Where(x => x.SerialHistorySubItemType == SerialHistorySubItemType.LaborCost))
            {
                foreach (SerialHistoryActivitySubItemViewModel subVM in groupItem.SerialHistoryActivitySubItemList)
                {
                    Dictionary<string, object> laborData = new Dictionary<string, object>();

                    laborData.Add("ServiceTaskDisplayValue", subVM.ServiceTaskDisplayValue);
                    laborData.Add("ActualDurationDisplayValue", subVM.ActualDurationDisplayValue);

                    data.Add(laborData);
                }
            }
        }

        return data;
    }

    /// <summary>
    /// Same activity filter and flattening as GetMaterialCost over Inspection groups, but each row
    /// also triggers its own SerialHistoryInfoViewModel initialization, so the work grows with the
    /// number of inspection lines.
    /// </summary>
    public List<Dictionary<string, object>> GetInspections(string activityPk, Dictionary<string, object> documentFields, string detailString)
    {
        List<Dictionary<string, object>> data = new List<Dictionary<string, object>>();

        foreach (SerialHistoryActivityItemViewModel vm in _order.SerialHistoryActivities.Where(x =>
                                                                                               x.Pk == activityPk ||
                                                                                               string.IsNullOrWhiteSpace(activityPk)))
        {
            foreach (SerialHistoryActivitySubItemGroupViewModel groupItem in vm.SerialHistoryActivitySubItemGroupList.Where(x => x.SerialHistorySubItemType == SerialHistorySubItemType.Inspection))
            {
                foreach (SerialHistoryActivitySubItemViewModel subVM in groupItem.SerialHistoryActivitySubItemList)
                {
                    Dictionary<string, object> inspectionData = new Dictionary<string, object>();

                    inspectionData.Add("MeasurementTypeDisplayValue", subVM.MeasurementTypeDisplayValue);
                    inspectionData.Add("MeasurementPositionDisplayValue", subVM.MeasurementPositionDisplayValue);
                    inspectionData.Add("MeasurementTimeDisplayValue", subVM.MeasurementTimeDisplayValue);
                    inspectionData.Add("MeasurementDisplayValue", subVM.MeasurementDisplayValue);

                    //additional lookup
                    SerialHistoryInfoViewModel info = new SerialHistoryInfoViewModel();

                    // Sub-item lookups set SubItemType as well as the Pk, unlike the order and
                    // activity lookups, which leave it at its default.
                    SerialHistoryInfoLogicalKeys keys = new SerialHistoryInfoLogicalKeys()
                    {
                        SelectedPk = subVM.Pk,
                        SelectionLevel = SerialHistorySelectionLevel.SubItem,
                        SubItemType = SerialHistorySubItemType.Inspection
                    };

                    info.Initialize(keys);

                    inspectionData.Add("InspectionText", info.ModelInstance.InspectionInfo.InspectionText);

                    data.Add(inspectionData);
                }
            }
        }

        return data;
    }

    /// <summary>
    /// Same activity filter and flattening as GetMaterialCost over OtherCost groups, producing
    /// description and display value pairs.
    /// </summary>
    public List<Dictionary<string, object>> GetOtherCost(string activityPk, Dictionary<string, object> documentFields, string detailString)
    {
        List<Dictionary<string, object>> data = new List<Dictionary<string, object>>();

        foreach (SerialHistoryActivityItemViewModel vm in _order.SerialHistoryActivities.Where(x =>
                                                                                               x.Pk == activityPk ||
                                                                                               string.IsNullOrWhiteSpace(activityPk)))
        {
            foreach (SerialHistoryActivitySubItemGroupViewModel groupItem in vm.SerialHistoryActivitySubItemGroupList.Where(x => x.SerialHistorySubItemType == SerialHistorySubItemType.OtherCost))
            {
                foreach (SerialHistoryActivitySubItemViewModel subVM in groupItem.SerialHistoryActivitySubItemList)
                {
                    Dictionary<string, object> otherCostData = new Dictionary<string, object>();

                    otherCostData.Add("OtherCostDescription", subVM.OtherCostDescription);
                    otherCostData.Add("OtherCostDisplayValue", subVM.OtherCostDisplayValue);

                    data.Add(otherCostData);
                }
            }
        }

        return data;
    }

    /// <summary>
    /// Same activity filter and flattening over Notes groups, reading subject and text straight
    /// from each sub-item's model.
    /// </summary>
    public List<Dictionary<string, object>> GetNotes(string activityPk, Dictionary<string, object> documentFields, string detailString)
    {
        List<Dictionary<string, object>> data = new List<Dictionary<string, object>>();

        foreach (SerialHistoryActivityItemViewModel vm in _order.SerialHistoryActivities.Where(x =>
                                                                                               x.Pk == activityPk ||
                                                                                               string.IsNullOrWhiteSpace(activityPk)))
        {
            foreach (SerialHistoryActivitySubItemGroupViewModel groupItem in vm.SerialHistoryActivitySubItemGroupList.Where(x => x.SerialHistorySubItemType == SerialHistorySubItemType.Notes))
            {
                foreach (SerialHistoryActivitySubItemViewModel subVM in groupItem.SerialHistoryActivitySubItemList)
                {
                    Dictionary<string, object> notesData = new Dictionary<string, object>();

                    notesData.Add("Subject", subVM.ModelInstance.Subject);
                    notesData.Add("NoteText", subVM.ModelInstance.Text);

                    // ExternalNoteLabel is added in both branches, holding the ExternalNote label
                    // text with colon for external notes and null otherwise, so every row has the
                    // same three keys.
                    if (subVM.ModelInstance.IsExternalNote)
                    { notesData.Add("ExternalNoteLabel", Labels["ExternalNote"].LabelTextWithColon); }
                    else
                    { notesData.Add("ExternalNoteLabel", null); }

                    data.Add(notesData);
                }
            }
        }

        return data;
    }

    /// <summary>
    /// Carries the selection handed to SerialHistoryInfoViewModel.Initialize: the Pk to look up,
    /// the level it belongs to, and for sub-items their type.
    /// </summary>
    private class SerialHistoryInfoLogicalKeys : ISerialHistoryInfoLogicalKeys
    {
        public string SelectedPk { get; set; }
        public SerialHistorySelectionLevel SelectionLevel { get; set; }
        public SerialHistorySubItemType SubItemType { get; set; }
    }
}
