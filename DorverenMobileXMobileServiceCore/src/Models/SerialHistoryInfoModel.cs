/*
 * Loads the header information shown for one serial history selection: an order, an activity, or a
 * sub item such as an inspection or notes. Initialize and Refresh store the logical keys and then
 * call GetInfo. GetInfo reads SelectionLevel and SubItemType to choose one nested model and calls
 * its static GetInfo with the selected Pk. Each nested GetInfo queries the shared
 * CommonAppCore.DataConnection and returns the first matching row, or null when none matches. Only
 * the property for the chosen level is assigned, so the other properties keep whatever they held
 * before.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.ViewModels;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// Holds Header level information for History of Serial.
    /// </summary>
    public class SerialHistoryInfoModel : Common.Model
    {
        /// <summary>
        /// initialisation of headerinfo
        /// </summary>
        /// <param name="logicalKeys"></param>
        public void Initialize(ISerialHistoryInfoLogicalKeys logicalKeys)
        {
            // Initialize does no work of its own, so the first load takes the same path as any
            // later refresh.
            Refresh(logicalKeys);
        }

        /// <summary>
        /// Refereshing header info based on logical keys.
        /// </summary>
        /// <param name="logicalKeys"></param>
        public void Refresh(ISerialHistoryInfoLogicalKeys logicalKeys)
        {
            // The keys must be stored before GetInfo runs, because GetInfo reads the level, the
            // sub item type and the Pk from this property.
            LogicalKeys = logicalKeys;
            GetInfo();
        }

        /// <summary>
        /// Gets or Sets LogicalKeys, unique identifier to Serial History selection
        /// </summary>
        public ISerialHistoryInfoLogicalKeys LogicalKeys
        {
            get
            {
                return GetValue<ISerialHistoryInfoLogicalKeys>();
            }

            set
            {
                SetNewValue(value);
            }
        }

        public SerialHistoryOrderInfoModel OrderInfo
        {
            get { return GetValue<SerialHistoryOrderInfoModel>(); }
            set { SetNewValue(value); }
        }

        public SerialHistoryInfoModel.SerialHistoryActivityInfoModel ActivityInfo
        {
            get { return GetValue<SerialHistoryInfoModel.SerialHistoryActivityInfoModel>(); }
            set { SetNewValue(value); }
        }

        public SerialHistoryInfoModel.SerialHistoryInspectionInfoModel InspectionInfo
        {
            get { return GetValue<SerialHistoryInfoModel.SerialHistoryInspectionInfoModel>(); }
            set { SetNewValue(value); }
        }

        public SerialHistoryInfoModel.SerialHistoryNotesInfoModel NotesInfo
        {
            get { return GetValue<SerialHistoryInfoModel.SerialHistoryNotesInfoModel>(); }
            set { SetNewValue(value); }
        }

        /// <summary>
        /// Get the information, this function is called when the LogicalKeys change.
        /// </summary>
        private void GetInfo()
        {
            // Levels other than Order, Activity and SubItem assign nothing. Sub item types other
            // than the four listed also assign nothing.
            switch (LogicalKeys.SelectionLevel)
            {
                case SerialHistorySelectionLevel.Order:
                    OrderInfo = SerialHistoryOrderInfoModel.GetInfo(LogicalKeys.SelectedPk);
                    break;
                case SerialHistorySelectionLevel.Activity:
                    ActivityInfo = SerialHistoryActivityInfoModel.GetInfo(LogicalKeys.SelectedPk);
                    break;
                case SerialHistorySelectionLevel.SubItem:
                    switch(LogicalKeys.SubItemType)
                    {
                        case SerialHistorySubItemType.Inspection:
                            InspectionInfo = SerialHistoryInspectionInfoModel.GetInfo(LogicalKeys.SelectedPk);
                            break;
                        // Labor cost and material cost sub items fall through to the notes case.
                        // Selecting one of them therefore loads NotesInfo for the selected Pk, the
                        // same as Notes.
                        case SerialHistorySubItemType.LaborCost:
                        case SerialHistorySubItemType.MaterialCost:
                        case SerialHistorySubItemType.Notes:
                            NotesInfo = SerialHistoryNotesInfoModel.GetInfo(LogicalKeys.SelectedPk);
                            break;
                    }
                    break;
            }

        }

        public class SerialHistoryOrderInfoModel : Entities.SerialHistory_Order
        {
            public string ProjectCode
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }

            public string ProjectDescription
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }

            public string OrderText
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }

            public static SerialHistoryOrderInfoModel GetInfo(string pk)
            {
                string query = "SELECT ProjectCode, ProjectDescription, OrderText FROM SerialHistory_Order AS HOR WHERE HOR.Pk = ?1";
                // FirstOrDefault gives null when no order has this Pk, and OrderInfo then becomes
                // null.
                return CommonAppCore.DataConnection.Query<SerialHistoryOrderInfoModel>(query, new object[] { pk }).FirstOrDefault();
            }
        }

        public class SerialHistoryActivityInfoModel : Entities.SerialHistory_Activity
        {
            public Entities.Contract Contract
            {
                get { return GetValue<Entities.Contract>(); }
                set { SetNewValue(value); }
            }

            public CodeDescriptionEntity Warranty
            {
                get { return GetValue<CodeDescriptionEntity>(); }
                set { SetNewValue(value); }
            }

            public static SerialHistoryActivityInfoModel GetInfo(string activityPk)
            {
                // This query reads only the text and the codes. The contract and warranty objects
                // are looked up below from ContractCode and WarrantyCode.
                string query = "SELECT HAC.ActivityText, HAC.ContractCode, HAC.WarrantyCode, HAC.WarrantyType FROM SerialHistory_Activity AS HAC WHERE HAC.Pk = ?1";
                var result = CommonAppCore.DataConnection.Query<SerialHistoryActivityInfoModel>(query, new object[] { activityPk }).FirstOrDefault();

                if(result != null)
                {
                    // The contract is looked up for every activity that is found, whatever its
                    // warranty type.
                    result.Contract = Contract.GetContract(CommonAppCore.DataConnection, result.ContractCode);

                    // WarrantyType decides which lookup describes WarrantyCode. General uses the
                    // generic warranty lookup and Serial uses the serialized item lookup. For any
                    // other type Warranty stays unset.
                    if (result.WarrantyType == WarrantyType.General)
                        result.Warranty = GenericWarranty.GetWarrantyCodeDescription(CommonAppCore.DataConnection, result.WarrantyCode);
                    else if (result.WarrantyType == WarrantyType.Serial)
                        result.Warranty = SerializedItemWarranty.GetWarrantyCodeDescription(CommonAppCore.DataConnection, result.WarrantyCode);
                }

                return result;
            }
        }

        public class SerialHistoryInspectionInfoModel : Entities.SerialHistory_Inspection
        {
            public string InspectionText
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }

            public static SerialHistoryInspectionInfoModel GetInfo(string pk)
            {
                // The Text column is aliased to InspectionText so that it fills that property. The
                // result is null when no inspection has this Pk.
                string query = "SELECT HIN.Text AS InspectionText FROM SerialHistory_Inspection AS HIN WHERE HIN.Pk = ?1";
                return CommonAppCore.DataConnection.Query<SerialHistoryInspectionInfoModel>(query, new object[] { pk }).FirstOrDefault();
            }
        }

        public class SerialHistoryNotesInfoModel : Common.Model
        {
            public ObservableCollection<NoteViewModel> Notes
            {
                get { return GetValue<ObservableCollection<NoteViewModel>>(); }
                set { SetNewValue(value); }
            }

            public string ActivityDescription
            {
                get { return GetValue<string>(); }
                set { SetNewValue(value); }
            }

            public static SerialHistoryNotesInfoModel GetInfo(string pk)
            {
                // A null or empty Pk returns before any query runs. NotesInfo is then assigned
                // null, not an empty model.
                if (string.IsNullOrEmpty(pk))
                    return null;

                var serialHistoryNotes = new SerialHistoryInfoModel.SerialHistoryNotesInfoModel();

                // Note columns are aliased to NoteModel names, such as OrderCode to BusinessObject
                // and ActivityLineNumber to BusinessObjectLineReference. Two Employee joins on
                // UserCode add the image ids of the creator and of the last modifier. Rows whose
                // BusinessObjectDetailReference is 'diagnosis' are left out.
                string query = " SELECT HNT.Pk, HNT.OrderType AS BusinessObjectType, HNT.OrderCode AS BusinessObject, HNT.ActivityLineNumber AS BusinessObjectLineReference," +
                               " HNT.BusinessObjectDetailReference, HNT.NoteLineNumber, HNT.CreatedByCode, HNT.CreatedByName, HNT.CreationDate, HNT.LastModifiedByCode," +
                               " HNT.LastModifiedByName, HNT.LastModificationDate, HNT.Text, HNT.Subject, HNT.IsExternalNote, EMP.ImageStandardUUId AS CreatedByImageStandardUUId," +
                               " EMP2.ImageStandardUUId AS LastModifiedByImageStandardUUId FROM SerialHistory_Note AS HNT LEFT JOIN Employee AS EMP ON EMP.UserCode = HNT.CreatedByCode" +
                               " LEFT JOIN Employee AS EMP2 ON EMP2.UserCode = HNT.LastModifiedByCode WHERE HNT.Pk LIKE ?1 AND HNT.BusinessObjectDetailReference <> 'diagnosis'";

                // The pattern is the selected Pk, then Common.Entity.PKS, then %. For a Pk P, a
                // note whose Pk is P plus PKS plus any suffix matches. A note whose Pk is exactly
                // P does not match.
                var notes = CommonAppCore.DataConnection.Query<NoteModel>(query, new object[] { pk + Common.Entity.PKS.ToString() + "%" });

                var noteViewModels = new List<NoteViewModel>();

                // Each note gets its own NoteViewModel. An empty result gives an empty Notes
                // collection, not null.
                foreach(var note in notes)
                {
                    var noteViewModel = new NoteViewModel
                    {
                        Note = note
                    };

                    noteViewModels.Add(noteViewModel);
                }

                // Notes are ordered newest modification first, and the sort runs before they are
                // copied into the observable collection.
                serialHistoryNotes.Notes = new ObservableCollection<NoteViewModel>(noteViewModels.OrderByDescending(x => x.Note.LastModificationDate).ToList());

                // This pattern is the bare Pk with no wildcard, so it matches the activity with
                // that Pk. When no activity matches, actInf is null and ActivityDescription
                // becomes null.
                query = " SELECT HAC.Description FROM SerialHistory_Activity AS HAC WHERE HAC.Pk LIKE ?1";
                var actInf = CommonAppCore.DataConnection.Query<Entities.SerialHistory_Activity>(query, new object[] { pk }).FirstOrDefault();
                serialHistoryNotes.ActivityDescription = actInf?.Description;

                return serialHistoryNotes;
            }
        }
    }
}
