/*
 * ServiceOrderModel holds a service order's fields in the base Model's name-keyed value store. The
 * nested ServiceOrderInfoModel gathers what an assignment shows about its order.
 * GetServiceOrderInfo starts from an assignment's key, joins the activity, order and serialized
 * item, maps the first row onto the nested model, and returns an empty model when no row matches.
 * Most outer setters use SetValue, while Interrupted and most nested fields use SetNewValue. The
 * status is stored once under the key "ServiceOrderStatus" and read either as the raw string or as
 * the Status enum.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using System;
using System.Linq;
using static Dorveren.MobileX.MobileService.Core.Entities.ServiceOrder;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class ServiceOrderModel : Model
    {
        /// <summary>
        /// The string passed to GetValue and SetValue is the key each property reads and writes, so
        /// a getter and its setter must use the same key.
        /// </summary>
        public int ServiceOrderId
        {
            get { return GetValue<int>("ServiceOrderId"); }
            set { SetValue("ServiceOrderId", value); }
        }

        public string ServiceOrderCode
        {
            get { return GetValue<string>("ServiceOrderCode"); }
            set { SetValue("ServiceOrderCode", value); }
        }

        public string SoldToBusinessPartner
        {
            get { return GetValue<string>("SoldToBusinessPartner"); }
            set { SetValue("SoldToBusinessPartner", value); }
        }

        public string ReferenceA
        {
            get { return GetValue<string>("ReferenceA"); }
            set { SetValue("ReferenceA", value); }
        }

        public string SoldToBusinessPartnerName
        {
            get { return GetValue<string>("SoldToBusinessPartnerName"); }
            set { SetValue("SoldToBusinessPartnerName", value); }
        }

        public string InvoiceToBusinessPartnerName
        {
            get { return GetValue<string>("InvoiceToBusinessPartnerName"); }
            set { SetValue("InvoiceToBusinessPartnerName", value); }
        }

        public string InvoiceToBusinessPartnerCode
        {
            get { return GetValue<string>("InvoiceToBusinessPartnerCode"); }
            set { SetValue("InvoiceToBusinessPartnerCode", value); }
        }

        public string InvoiceToAddressCode
        {
            get { return GetValue<string>("InvoiceToAddressCode"); }
            set { SetValue("InvoiceToAddressCode", value); }
        }

        public string ProjectCode
        {
            get { return GetValue<string>("ProjectCode"); }
            set { SetValue("ProjectCode", value); }
        }

        public string ProjectDescription
        {
            get { return GetValue<string>("ProjectDescription"); }
            set { SetValue("ProjectDescription", value); }
        }

        public string ServiceTypeCode
        {
            get { return GetValue<string>("ServiceTypeCode"); }
            set { SetValue("ServiceTypeCode", value); }
        }

        public string ServiceDepartmentCode
        {
            get { return GetValue<string>("ServiceDepartmentCode"); }
            set { SetValue("ServiceDepartmentCode", value); }
        }

        public string ServiceOrderLocationAddressCode
        {
            get { return GetValue<string>("ServiceOrderLocationAddressCode"); }
            set { SetValue("ServiceOrderLocationAddressCode", value); }
        }

        public string ImageUUId
        {
            get { return GetValue<string>("ImageUUId"); }
            set { SetValue("ImageUUId", value); }
        }

        public string ImageStandardUUId
        {
            get { return GetValue<string>("ImageStandardUUId"); }
            set { SetValue("ImageStandardUUId", value); }
        }

        /// <summary>
        /// Unlike the other properties here, Interrupted writes through SetNewValue, which takes
        /// the value first and the key second.
        /// </summary>
        public bool Interrupted
        {
            get { return GetValue<bool>("Interrupted"); }
            set { SetNewValue(value, "Interrupted"); }
        }

        /// <summary>
        /// Nested model filled by GetServiceOrderInfo; the query's column names and aliases match
        /// these property names so each row maps onto them.
        /// </summary>
        public class ServiceOrderInfoModel : Model
        {
            public string Pk
            {
                get
                {
                    return GetValue<string>("Pk");
                }
                set
                {
                    SetNewValue(value, "Pk");
                }
            }

            public string ServiceOrderCode
            {
                get { return GetValue<string>("ServiceOrderCode"); }
                set { SetNewValue(value, "ServiceOrderCode"); }
            }

            /// <summary>
            /// This property and ServiceOrderStatus share the key "ServiceOrderStatus". The query
            /// aliases the status column as ServiceOrderStatusString, so the raw string lands here
            /// and the enum getter reads the same stored value. Setting either property changes
            /// what the other returns.
            /// </summary>
            public string ServiceOrderStatusString
            {
                get { return GetValue<string>("ServiceOrderStatus"); }
                set { SetValue("ServiceOrderStatus", value); }
            }

            public Status ServiceOrderStatus
            {
                get { return GetEnum<Status>("ServiceOrderStatus"); }
                set { SetEnum("ServiceOrderStatus", value, false); }
            }

            public string CustomerOrder
            {
                get { return GetValue<string>("CustomerOrder"); }
                set { SetNewValue(value, "CustomerOrder"); }
            }

            public string ReferenceA
            {
                get { return GetValue<string>("ReferenceA"); }
                set { SetNewValue(value, "ReferenceA"); }
            }

            public string ReferenceB
            {
                get { return GetValue<string>("ReferenceB"); }
                set { SetNewValue(value, "ReferenceB"); }
            }

            public string ProjectCode
            {
                get { return GetValue<string>("ProjectCode"); }
                set { SetNewValue(value, "ProjectCode"); }
            }

            public string ProjectDescription
            {
                get { return GetValue<string>("ProjectDescription"); }
                set { SetNewValue(value, "ProjectDescription"); }
            }

            public string OrderText
            {
                get { return GetValue<string>("OrderText"); }
                set { SetNewValue(value, "OrderText"); }
            }

            public string SoldToContact
            {
                get { return GetValue<string>("SoldToContact"); }
                set { SetNewValue(value, "SoldToContact"); }
            }

            public string SalesRepresentative
            {
                get { return GetValue<string>("SalesRepresentative"); }
                set { SetNewValue(value, "SalesRepresentative"); }
            }

            public string ActivityText
            {
                get { return GetValue<string>("ActivityText"); }
                set { SetNewValue(value, "ActivityText"); }
            }

            public string AssignmentText
            {
                get { return GetValue<string>("AssignmentText"); }
                set { SetNewValue(value, "AssignmentText"); }
            }

            /// <summary>
            /// Nullable because it comes through the LEFT JOIN on SerializedItem; it stays null
            /// when the order's item and serial number match no serialized item.
            /// </summary>
            public DateTime? InstallationTime
            {
                get { return GetValue<DateTime?>("InstallationTime"); }
                set { SetNewValue(value, "InstallationTime"); }
            }

            /// <summary>
            /// Also comes from the LEFT JOIN, so it is null when no serialized item matches.
            /// </summary>
            public string LocationInformation
            {
                get { return GetValue<string>("LocationInformation"); }
                set { SetNewValue(value, "LocationInformation"); }
            }

            /// <summary>
            /// Looks up the service order behind one assignment. A null assignment throws when its
            /// Pk is read, before any query runs.
            /// </summary>
            public static ServiceOrderInfoModel GetServiceOrderInfo(IPrimaryKey assignment)
            {
                // The joins to Activity and ServiceOrder are inner, so an assignment with no
                // matching activity, found by both order code and line number, or no matching
                // order yields no row at all. The serialized item is optional and matched on both
                // item code and serial number.
                string query =
                    "SELECT  " +
                        "SOR.Pk, " +
                        "SOR.ServiceOrderCode, " +
                        "SOR.ServiceOrderStatus AS ServiceOrderStatusString, " +
                        "SOR.ReferenceA, " +
                        "SOR.ReferenceB, " +
                        "SOR.ProjectCode, " +
                        "SOR.ProjectDescription, " +
                        "SOR.OrderText, " +
                        "SOR.SoldToContact, " +
                        "SOR.SalesRepresentative, " +
                        "SOR.CustomerOrder, " +
                        "ACT.ActivityText, " +
                        "ASS.AssignmentText, " +
                        "SIM.InstallationTime AS InstallationTime, " +
                        "SIM.LocationInformation AS LocationInformation " +
                    "FROM Assignment AS ASS " +
                    "JOIN Activity AS ACT ON ACT.ServiceOrderCode = ASS.ServiceOrderCode AND ACT.ActivityLineNumber = ASS.ActivityLineNumber " +
                    "JOIN ServiceOrder AS SOR ON SOR.ServiceOrderCode = ASS.ServiceOrderCode " +
                    "LEFT JOIN SerializedItem AS SIM ON SIM.ItemCode = SOR.Item AND SIM.SerialNumber = SOR.SerialNumber " +
                    "WHERE ASS.Pk = ?1";

                // Uses the shared application connection rather than one passed in, unlike the
                // other lookups in these models.
                var connection = Common.Lib.CommonAppCore.DataConnection;
                // The ?1 placeholder is bound to assignment.Pk and only the first row is used.
                // With no row, a blank model comes back instead of null, so callers must check for
                // empty fields rather than null.
                return connection.Query<ServiceOrderInfoModel>(query, assignment.Pk).FirstOrDefault() ?? new ServiceOrderInfoModel();
            }
        }
    }
}
