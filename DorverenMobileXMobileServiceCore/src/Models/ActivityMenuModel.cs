/*
 * Builds the activity menu view of one assignment. The static queries load item, serial and image
 * data for an assignment or activity row, and Initialize then fills in the rest from separate
 * lookups. Initialize first loads the service order, activity and warranty details through the
 * nested AssignmentInfoModel. It then resolves each contact role from the activity's contact
 * lists, falling back from the serialized item to the installation group for some roles. Every
 * lookup goes through the shared CommonAppCore.DataConnection. The engineer, contract, service
 * type, coverage and warranty lookups read fields of AssignmentInfo, so that load must come first.
 */
using System.Linq;
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// Columns returned by GetActivityMenuData and GetActivity land on the properties of the same
    /// name, so renaming a property breaks the mapping unless the SQL alias changes with it.
    /// </summary>
    public class ActivityMenuModel : AssignmentModel
    {
        /// <summary>
        /// Fills this model for the assignment whose AssignmentPk is on the given model. Contact,
        /// name, engineer, contract, service type, coverage and warranty values are assigned only
        /// when their lookups find a match, and are otherwise left untouched.
        /// </summary>
        public void Initialize(AssignmentModel assignmentModel)
        {
            // The base Fill runs before any lookup, so every value assigned below wins over
            // whatever Fill put there.
            base.Fill(assignmentModel);
            // A bare Assignment carrying only the Pk serves as the key for every query below;
            // GetAssignmentInfo reads nothing from it but Pk.
            Assignment a = new Assignment();
            a.Pk = assignmentModel.AssignmentPk;
            IPrimaryKey assignment = a;

            // GetAssignmentInfo returns an empty model rather than null when no row matches, so
            // the reads of AssignmentInfo further down do not throw on a missing assignment.
            AssignmentInfo = AssignmentInfoModel.GetAssignmentInfo(assignment);

            // The sold-to contact comes from the service order info record by code, with none of
            // the count checks used for the roles below.
            ServiceOrderModel.ServiceOrderInfoModel serviceOrder = ServiceOrderModel.ServiceOrderInfoModel.GetServiceOrderInfo(assignment);
            SoldToContact = Contact.GetContact(CommonAppCore.DataConnection, serviceOrder.SoldToContact);
            if (SoldToContact != null)
            {
                // Null parts concatenate as empty strings and Trim drops the spare space. For
                // example, Title null and Description "Smith" gives "Smith", and Title "Mr" with
                // an empty Description gives "Mr". Every role below builds its name the same way.
                SoldToContactTitleAndFullName = (SoldToContact.Title + " " + SoldToContact.Description).Trim();
            }

            List<Contact> shipToContacts = Contact.GetActivityShipToContact(CommonAppCore.DataConnection, assignment);
            // The ship-to contact is resolved only when the list has exactly one entry with a
            // non-empty code. Zero or several entries leave ShipToContact and its name unset, with
            // no fallback.
            if (shipToContacts.Count == 1 && !string.IsNullOrEmpty(shipToContacts[0].Code))
            {
                ShipToContact = Contact.GetContact(CommonAppCore.DataConnection, shipToContacts[0].Code);
                if (ShipToContact != null)
                {
                    ShipToContactTitleAndFullName = (ShipToContact.Title + " " + ShipToContact.Description).Trim();
                }
            }

            List<Contact> serializedItemSoldToContacts = Contact.GetActivitySerializedItemSoldToContact(CommonAppCore.DataConnection, assignment);
            // Falls back to the installation group list when the serialized item list is empty or
            // its first entry has no code. For example, one serialized item contact with an empty
            // code switches to the installation group list; if that list returns two contacts, no
            // contact is set.
            if (serializedItemSoldToContacts.Count == 0 || string.IsNullOrEmpty(serializedItemSoldToContacts[0].Code))
            {
                serializedItemSoldToContacts = Contact.GetActivityInstallationGroupSoldToContact(CommonAppCore.DataConnection, assignment);
            }
            // The one-coded-entry rule applies to whichever list survived the fallback.
            if (serializedItemSoldToContacts.Count == 1 && !string.IsNullOrEmpty(serializedItemSoldToContacts[0].Code))
            {
                SerializedItemContact = Contact.GetContact(CommonAppCore.DataConnection, serializedItemSoldToContacts[0].Code);
                if (SerializedItemContact != null)
                {
                    SerializedItemContactTitleAndFullName = (SerializedItemContact.Title + " " + SerializedItemContact.Description).Trim();
                }
            }

            List<Contact> technicalContacts = Contact.GetActivitySerializedItemTechnicalContact(CommonAppCore.DataConnection, assignment);
            // The technical contact has no installation group fallback, unlike the sold-to,
            // in-use-by and operator roles.
            if (technicalContacts.Count == 1 && !string.IsNullOrEmpty(technicalContacts[0].Code))
            {
                TechnicalContact = Contact.GetContact(CommonAppCore.DataConnection, technicalContacts[0].Code);
                if (TechnicalContact != null)
                {
                    TechnicalContactTitleAndFullName = (TechnicalContact.Title + " " + TechnicalContact.Description).Trim();
                }
            }

            List<Contact> inUseByContacts = Contact.GetVisitSerializedItemInUseByContact(CommonAppCore.DataConnection, assignment);
            // In-use-by reads a visit serialized item list first and falls back to the
            // installation group list under the same empty-or-blank-code rule.
            if (inUseByContacts.Count == 0 || string.IsNullOrEmpty(inUseByContacts[0].Code))
            {
                inUseByContacts = Contact.GetActivityInstallationGroupInUseByContact(CommonAppCore.DataConnection, assignment);
            }
            if (inUseByContacts.Count == 1 && !string.IsNullOrEmpty(inUseByContacts[0].Code))
            {
                InUseByContact = Contact.GetContact(CommonAppCore.DataConnection, inUseByContacts[0].Code);
                if (InUseByContact != null)
                {
                    InUseByContactTitleAndFullName = (InUseByContact.Title + " " + InUseByContact.Description).Trim();
                }
            }

            List<Contact> operatorContacts = Contact.GetActivitySerializedItemOperatorContact(CommonAppCore.DataConnection, assignment);
            // Same fallback and one-entry rule as the in-use-by contact.
            if (operatorContacts.Count == 0 || string.IsNullOrEmpty(operatorContacts[0].Code))
            {
                operatorContacts = Contact.GetActivityInstallationGroupOperatorContact(CommonAppCore.DataConnection, assignment);
            }
            if (operatorContacts.Count == 1 && !string.IsNullOrEmpty(operatorContacts[0].Code))
            {
                OperatorContact = Contact.GetContact(CommonAppCore.DataConnection, operatorContacts[0].Code);
                if (OperatorContact != null)
                {
                    OperatorContactTitleAndFullName = (OperatorContact.Title + " " + OperatorContact.Description).Trim();
                }
            }

            // Engineers are keyed on the assignment plus the activity line number from
            // AssignmentInfo, so this call depends on the AssignmentInfo load above.
            VisitEngineers = VisitEngineersModel.GetActivityServiceEngineers(assignment, AssignmentInfo.ActivityLineNumber);

            // Each of these names both a property and a type, and the static Get methods called
            // here belong to the type. All three take their codes from AssignmentInfo.
            Contract = Contract.GetContract(CommonAppCore.DataConnection, AssignmentInfo.ContractCode);
            ServiceType = ServiceType.GetServiceType(CommonAppCore.DataConnection, AssignmentInfo.ServiceTypeCode);
            CoverageType = CoverageType.GetCoverageType(CommonAppCore.DataConnection, AssignmentInfo.CoverageTypeCode);
            // Warranty is looked up in the general or the serial warranty table according to
            // WarrantyType; any other value leaves Warranty unset.
            if (AssignmentInfo.WarrantyType == WarrantyType.General)
            {
                Warranty = GenericWarranty.GetWarrantyCodeDescription(CommonAppCore.DataConnection, AssignmentInfo.WarrantyCode);
            }
            else if (AssignmentInfo.WarrantyType == WarrantyType.Serial)
            {
                Warranty = SerializedItemWarranty.GetWarrantyCodeDescription(CommonAppCore.DataConnection, AssignmentInfo.WarrantyCode);
            }
        }

        /// <summary>
        /// Item, ItemDescription, AlternateSerialNumber and the two image ids are filled by the SQL
        /// in GetActivityMenuData. Their setters pass the key string explicitly, and those strings
        /// must match the property and column names.
        /// </summary>
        public string Item
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetValue("Item", value);
            }
        }

        public string ItemDescription
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetValue("ItemDescription", value);
            }
        }

        public string AlternateSerialNumber
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetValue("AlternateSerialNumber", value);
            }
        }

        public string ItemImageStandardUUId
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetValue("ItemImageStandardUUId", value);
            }
        }

        public string SerialItemImageStandardUUId
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetValue("SerialItemImageStandardUUId", value);
            }
        }

        /// <summary>
        /// Set by Initialize; holds the contract, service type, coverage, warranty and activity
        /// line values that the later lookups read.
        /// </summary>
        public AssignmentInfoModel AssignmentInfo
        {
            get
            {
                return GetValue<AssignmentInfoModel>();
            }
            set
            {
                SetNewValue(value);
            }
        }

        /// <summary>
        /// Each contact role below is set only when its lookup finds a matching coded contact, and
        /// its trimmed title and name go into the matching TitleAndFullName property.
        /// </summary>
        public Contact SoldToContact
        {
            get
            {
                return GetValue<Contact>();
            }
            set
            {
                SetNewValue(value);
            }
        }

        public Contact ShipToContact
        {
            get
            {
                return GetValue<Contact>();
            }
            set
            {
                SetNewValue(value);
            }
        }

        public Contact SerializedItemContact
        {
            get
            {
                return GetValue<Contact>();
            }
            set
            {
                SetNewValue(value);
            }
        }

        public Contact InUseByContact
        {
            get
            {
                return GetValue<Contact>();
            }
            set
            {
                SetNewValue(value);
            }
        }

        public Contact TechnicalContact
        {
            get
            {
                return GetValue<Contact>();
            }
            set
            {
                SetNewValue(value);
            }
        }

        public Contact OperatorContact
        {
            get
            {
                return GetValue<Contact>();
            }
            set
            {
                SetNewValue(value);
            }
        }

        /// <summary>
        /// Filled by Initialize from the engineers of this assignment's activity line.
        /// </summary>
        public List<VisitEngineersModel> VisitEngineers
        {
            get
            {
                return GetValue<List<VisitEngineersModel>>();
            }
            set
            {
                SetNewValue(value);
            }
        }

        public string SoldToContactTitleAndFullName
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetNewValue(value);
            }
        }

        public string ShipToContactTitleAndFullName
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetNewValue(value);
            }
        }

        public string SerializedItemContactTitleAndFullName
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetNewValue(value);
            }
        }

        public string TechnicalContactTitleAndFullName
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetNewValue(value);
            }
        }

        public string InUseByContactTitleAndFullName
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetNewValue(value);
            }
        }

        public string OperatorContactTitleAndFullName
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetNewValue(value);
            }
        }

        public Contract Contract
        {
            get
            {
                return GetValue<Contract>();
            }
            set
            {
                SetNewValue(value);
            }
        }

        /// <summary>
        /// Initialize does not assign this or any of the other DisplayText properties.
        /// </summary>
        public string ContractDisplayText
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetNewValue(value);
            }
        }

        public CodeDescriptionEntity Warranty
        {
            get
            {
                return GetValue<CodeDescriptionEntity>();
            }
            set
            {
                SetNewValue(value);
            }
        }

        public string WarrantyDisplayText
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetNewValue(value);
            }
        }

        public ServiceType ServiceType
        {
            get
            {
                return GetValue<ServiceType>();
            }
            set
            {
                SetNewValue(value);
            }
        }

        public string ServiceTypeDisplayText
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetNewValue(value);
            }
        }

        public CoverageType CoverageType
        {
            get
            {
                return GetValue<CoverageType>();
            }
            set
            {
                SetNewValue(value);
            }
        }

        public string CoverageTypeDisplayText
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetNewValue(value);
            }
        }
        
        /// <summary>
        /// Loads item, priority, timing and image columns for one assignment and returns the first
        /// row, or null when the Pk matches nothing.
        /// </summary>
        public static ActivityMenuModel GetActivityMenuData(IPrimaryKey assignment)
        {
            // Assignment joins Activity on both the service order code and the activity line
            // number. The LEFT JOINs keep the row when no serialized item or item record matches,
            // leaving those columns null.
            string selectSql =
                    "SELECT  ACT.Item, ACT.ItemDescription, ACT.ProblemPriorityValue, ACT.CustomerPriorityValue, " +
                    "        ACT.SerializedItemPriorityValue, ACT.EarliestStartTime, ACT.LatestFinishTime, ACT.Appointment, " +
                    "        ASS.AssignmentPlannedStartTime, ASS.AssignmentPlannedFinishTime, ASS.AssignmentDuration, " +
                    "        SIM.AlternateSerialNumber AS AlternateSerialNumber, " +
                    "        ITM.ImageStandardUUId AS ItemImageStandardUUId, SIM.ImageStandardUUId AS SerialItemImageStandardUUId, " +
                    "        SIM.InstallationTime AS InstallationTime " +
                    "FROM Activity AS ACT " +
                    "JOIN Assignment AS ASS ON ASS.ServiceOrderCode = ACT.ServiceOrderCode " +
                    "      AND ASS.ActivityLineNumber = ACT.ActivityLineNumber " +
                    "LEFT JOIN SerializedItem AS SIM ON SIM.ItemCode = ACT.Item " +
                    "      AND SIM.SerialNumber = ACT.SerialNumber " +
                    "LEFT JOIN Item AS ITM ON ITM.ItemCode = ACT.Item " +
                    "WHERE ASS.Pk = ?";
            // The single placeholder is bound to assignment.Pk.
            List<ActivityMenuModel> rows = CommonAppCore.DataConnection.Query<ActivityMenuModel>(selectSql, assignment.Pk);

            // Only the first row is used; since the Pk selects one assignment, more rows appear
            // only when a joined table holds several matches.
            if (rows.Count > 0)
            {
                return rows[0];
            }

            return null;
        }
        
        /// <summary>
        /// Works like GetActivityMenuData but is keyed on the activity's own Pk and has no
        /// assignment join. Only Item, ItemDescription and AlternateSerialNumber are filled, and it
        /// returns null when nothing matches.
        /// </summary>
        public static ActivityMenuModel GetActivity(IPrimaryKey activity)
        {
            string selectSql = @"
                    SELECT
                      ACT.Item
                    , ACT.ItemDescription
                    , SIM.AlternateSerialNumber AS AlternateSerialNumber
                     FROM Activity AS ACT
                     LEFT JOIN SerializedItem AS SIM ON SIM.ItemCode = ACT.Item
                          AND SIM.SerialNumber = ACT.SerialNumber
                     LEFT JOIN Item AS ITM ON ITM.ItemCode = ACT.Item
                     WHERE ACT.Pk = ?
                    ";
            List<ActivityMenuModel> rows = CommonAppCore.DataConnection.Query<ActivityMenuModel>(selectSql, activity.Pk);

            if (rows.Count > 0)
            {
                return rows[0];
            }

            return null;
        }

        /// <summary>
        /// Holds the service order, activity and serialized item details that Initialize reads.
        /// GetAssignmentInfo does not select Pk, ServiceOrderCode, ReferenceA, ReferenceB or
        /// OrderText, so a model it returns leaves those unset.
        /// </summary>
        public class AssignmentInfoModel : Common.Model
        {
            public string Pk
            {
                get
                {
                    return GetValue<string>();
                }
                set
                {
                    SetNewValue(value);
                }
            }

            public string ServiceOrderCode
            {
                get
                {
                    return GetValue<string>();
                }
                set
                {
                    SetNewValue(value);
                }
            }

            public int ActivityLineNumber
            {
                get
                {
                    return GetValue<int>();
                }
                set
                {
                    SetNewValue(value);
                }
            }

            public string ReferenceA
            {
                get
                {
                    return GetValue<string>();
                }
                set
                {
                    SetNewValue(value);
                }
            }

            public string ReferenceB
            {
                get
                {
                    return GetValue<string>();
                }
                set
                {
                    SetNewValue(value);
                }
            }

            public string ProjectCode
            {
                get
                {
                    return GetValue<string>();
                }
                set
                {
                    SetNewValue(value);
                }
            }

            public string ProjectDescription
            {
                get
                {
                    return GetValue<string>();
                }
                set
                {
                    SetNewValue(value);
                }
            }

            public string OrderText
            {
                get
                {
                    return GetValue<string>();
                }
                set
                {
                    SetNewValue(value);
                }
            }

            public string ShipToContact
            {
                get
                {
                    return GetValue<string>();
                }
                set
                {
                    SetNewValue(value);
                }
            }

            public string ActivityText
            {
                get
                {
                    return GetValue<string>();
                }
                set
                {
                    SetNewValue(value);
                }
            }

            public string AssignmentText
            {
                get
                {
                    return GetValue<string>();
                }
                set
                {
                    SetNewValue(value);
                }
            }

            public string ContractCode
            {
                get
                {
                    return GetValue<string>();
                }
                set
                {
                    SetNewValue(value);
                }
            }

            /// <summary>
            /// The database column WarrantyType maps to this string property, and the enum view
            /// below reads and writes the same value under the WarrantyType key.
            /// </summary>
            [SQLite.Column("WarrantyType")]
            public string WarrantyTypeString
            {
                get
                {
                    return GetValue<string>("WarrantyType");
                }
                set
                {
                    SetValue("WarrantyType", value);
                }
            }

            /// <summary>
            /// Excluded from SQLite mapping, so the column binds only to WarrantyTypeString; the
            /// setter passes that property name along with the key.
            /// </summary>
            [SQLite.Ignore]
            public WarrantyType WarrantyType
            {
                get
                {
                    return GetEnum<WarrantyType>();
                }
                set
                {
                    SetEnum("WarrantyType", value, "WarrantyTypeString");
                }
            }

            public string WarrantyCode
            {
                get
                {
                    return GetValue<string>();
                }
                set
                {
                    SetNewValue(value);
                }
            }

            public string ServiceTypeCode
            {
                get
                {
                    return GetValue<string>();
                }
                set
                {
                    SetNewValue(value);
                }
            }

            public string CoverageTypeCode
            {
                get
                {
                    return GetValue<string>();
                }
                set
                {
                    SetNewValue(value);
                }
            }

            public string Call
            {
                get
                {
                    return GetValue<string>();
                }
                set
                {
                    SetNewValue(value);
                }
            }

            public string ProblemText
            {
                get
                {
                    return GetValue<string>();
                }
                set
                {
                    SetNewValue(value);
                }
            }

            public string SolutionText
            {
                get
                {
                    return GetValue<string>();
                }
                set
                {
                    SetNewValue(value);
                }
            }

            public System.DateTime? InstallationTime
            {
                get
                {
                    return GetValue<System.DateTime?>();
                }
                set
                {
                    SetNewValue(value);
                }
            }

            public string LocationInformation
            {
                get
                {
                    return GetValue<string>();
                }
                set
                {
                    SetNewValue(value);
                }
            }

            /// <summary>
            /// Unlike the outer queries, this one returns a new empty model instead of null when
            /// nothing matches. That includes an assignment whose ServiceOrder row is absent,
            /// because that join is an inner join.
            /// </summary>
            internal static AssignmentInfoModel GetAssignmentInfo(IPrimaryKey assignment)
            {
                // ?1 is an indexed parameter bound to assignment.Pk.
                string selectSql =
                        "SELECT  SOR.ProjectCode, SOR.ProjectDescription, ACT.ActivityLineNumber, ACT.ShipToContact, " +
                        "        ACT.ActivityText, ACT.WarrantyType, ACT.WarrantyCode, ACT.ContractCode, ACT.ServiceTypeCode, " +
                        "        ACT.CoverageTypeCode, ACT.Call, ACT.ProblemText, ACT.SolutionText, ASS.AssignmentText, " +
                        "        SIM.InstallationTime AS InstallationTime, SIM.LocationInformation AS LocationInformation " +
                        "FROM Assignment AS ASS " +
                        "JOIN Activity AS ACT ON ACT.ServiceOrderCode = ASS.ServiceOrderCode " +
                        "      AND ACT.ActivityLineNumber = ASS.ActivityLineNumber " +
                        "JOIN ServiceOrder AS SOR ON SOR.ServiceOrderCode = ASS.ServiceOrderCode " +
                        "LEFT JOIN SerializedItem AS SIM ON SIM.ItemCode = ACT.Item " +
                        "      AND SIM.SerialNumber = ACT.SerialNumber " +
                        "WHERE ASS.Pk = ?1";
                List<AssignmentInfoModel> list = CommonAppCore.DataConnection.Query<AssignmentInfoModel>(selectSql, assignment.Pk);

                return list.FirstOrDefault() ?? new AssignmentInfoModel();
            }
        }
    }
}
