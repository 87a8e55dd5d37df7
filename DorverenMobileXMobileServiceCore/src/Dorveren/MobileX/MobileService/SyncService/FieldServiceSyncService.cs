/*
 * Assembles the down-sync configuration for the field-service app: one DownSyncJobTemplate per
 * back-office data set, each with an XmlParseJobTemplate tree that maps server XML elements to
 * local tables and child tables. DownSyncJobTemplateProvider fills _documentTypeTemplates from
 * DocumentTemplateProvider before it calls the Create methods, because several parse templates
 * look up document types in that list. Callbacks on the templates build XML filters or filter
 * expressions, prune or create key lists from local data, expand a period into per-day keys, and
 * run cleanup or file steps around requests and parsing. Company preferences and backend feature
 * checks are read as each template is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.LnConnection;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.MobileService.Core;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Bdes;

namespace Dorveren.MobileX.MobileService.SyncService
{
    /// <summary>
    /// Down-sync configuration for the field-service app. Each Create method returns one job that
    /// names a back-office data set, maps its XML fields to a local table, and optionally filters
    /// keys, periods and related local records. Field specs read "XmlName:SqlName" and may add
    /// markers such as (PrimaryKey), (ParentKey), (AutoLogicalKey), [Value], &lt;DateTime&gt;,
    /// &lt;YesNo&gt; or {ReadOnly}.
    /// </summary>
    public class FieldServiceSyncService : Common.Sync.SyncService
    {
        /// <summary>
        /// Set at the start of DownSyncJobTemplateProvider. The Create methods pass it to
        /// DocumentTypeTemplate.CreateTemplate, so it must be filled before any of them runs.
        /// </summary>
        List<DocumentTypeTemplate> _documentTypeTemplates;

        /// <summary>
        /// Builds the parameters for the latest-changes log request, scoped to the configured
        /// service engineer. The start is the highest server end date already recorded locally.
        /// </summary>
        public override LatestChangesLog LatestChangesLogParametersProvider()
        {
            // EmployeeId is the service engineer id from company preferences, the same value that
            // the service order and hours jobs put into their XML filters. The BDE name is fixed
            // here, so the log request does not depend on any job template built by
            // DownSyncJobTemplateProvider.
            var model = new LatestChangesLogParameters()
            {
                BdeName = "MFS_LatestChangesLog",
                EmployeeId = MobileService.Core.App.AppCore.CompanyPreferences.ServiceEngineerId,
                StartTime = SyncStatus.GetHighestServerEndDate(CommonAppCore.DataConnection)
            };
            // SpecifyKind only relabels the stored value as UTC and leaves the clock time
            // unchanged. It is skipped when no earlier sync end date exists, so StartTime stays
            // null.
            if (model.StartTime.HasValue)
                model.StartTime = DateTime.SpecifyKind(model.StartTime.Value, DateTimeKind.Utc);
            return model;
        }

        /// <summary>
        /// Passes the change log model to the generic base routine, with LatestChangesLogParameters
        /// as the type argument. The explicit cast expects the model built by
        /// LatestChangesLogParametersProvider. Any other LatestChangesLog subtype makes the cast
        /// throw InvalidCastException before the base routine runs.
        /// </summary>
        public override JobResult<SyncServiceResult> AppRetrieveSyncMetaData(JobResult<SyncServiceResult> jobResult, LatestChangesLog latestChangesLogModel)
        {
            return RetrieveSyncMetaData<LatestChangesLogParameters>(jobResult, (LatestChangesLogParameters)latestChangesLogModel);
        }


        /// <summary>
        /// Each call rebuilds every template from scratch. Backend feature checks, company
        /// preferences and profile settings are therefore read again each time, and a template
        /// reflects the settings at the moment it was built. The result is a fresh list. Apart from
        /// _documentTypeTemplates, nothing is kept in this class between calls.
        /// </summary>
        public override List<DownSyncJobTemplate> DownSyncJobTemplateProvider()
        {
            // This has to run before the list below is built, because several Create methods read
            // _documentTypeTemplates while their templates are constructed.
            _documentTypeTemplates = DocumentTemplateProvider();
            // Jobs that depend on a backend feature or on multi-site are still placed in the list.
            // They carry the IsFunctionalitySupportedByBackend value computed at build time
            // instead of being left out. The call and service order jobs come near the end, after
            // reference data such as addresses, items and employees.
            return new List<DownSyncJobTemplate>
            {
                CreateParameterJobTemplate(),
                CreateAddressJobTemplate(),
                CreateBusinessPartnerJobTemplate(),
                CreateServiceTypeJobTemplate(),
                CreateEmployeeJobTemplate(),
                CreateProblemJobTemplate(),
                CreateSolutionJobTemplate(),
                CreateMeasurementTypeJobTemplate(),
                CreateMeasurementValueJobTemplate(),
                CreateMeasurementPositionJobTemplate(),
                CreateMeasurementUnitJobTemplate(),
                CreateDepartmentTemplate(),
                CreateCoverageTypeTemplate(),
                CreateLaborTypeTemplate(),
                CreatePriorityTemplate(),
                CreateServiceTaskTemplate(),
                CreateGeneralTaskTemplate(),
                CreateItemSignalTemplate(),
                CreateWarehouseTemplate(),
                CreateUnitJobTemplate(),
                CreateToolItemJobTemplate(),
                CreateReasonJobTemplate(),
                CreateServiceCarJobTemplate(),
                CreateServiceAreaJobTemplate(),
                CreateVisitReportTemplateJobTemplate(),
                CreateLotsJobTemplate(),
                CreateReferenceActivityTemplate(),
                CreateContactTemplate(),
                CreateContractTemplate(),
                CreateGenericWarrantyTemplate(),
                CreateSerializedItemWarrantyTemplate(),
                CreateCarrierTemplate(),
                CreateItemJobTemplate(),
                CreateItemByOfficeOrSiteJobTemplate(),
                CreateItemBySiteJobTemplate(),
                CreateItemByBusinessPartnerJobTemplate(),
                CreateSerializedItemJobTemplate(),
                CreateWarehouseItemJobTemplate(),
                CreateServiceInventoryOrderJobTemplate(),
                CreateWarehouseItemInventoryJobTemplate(),
                CreatePhysicalBreakdownJobTemplate(),
                CreateInstallationGroupJobTemplate(),
                CreateSerialHistoryJobTemplate(),
                CreateHoursJobTemplate(),
                CreateCallJobTemplate(),
                CreateServiceOrderJobTemplate(),
                CreateEmployeeGpsDataTemplate()
            };
        }

        /// <summary>
        /// Lists the business object types whose documents are synced. The Inspection entry is the
        /// only one that passes a second argument, and it passes false.
        /// </summary>
        public override List<DocumentTypeTemplate> DocumentTemplateProvider()
        {
            // Each business object type that a Create method passes to
            // DocumentTypeTemplate.CreateTemplate has one entry here: ServiceOrder,
            // ServiceOrderActivity, ReferenceActivity, Item, SerializedItem, Inspection and Call.
            // Both sides build the type string with EnumToLnString on the same enum value, so the
            // strings match.
            return new List<DocumentTypeTemplate>
            {
                new DocumentTypeTemplate(DocumentBusinessObjectType.ServiceOrder.EnumToLnString()),
                new DocumentTypeTemplate(DocumentBusinessObjectType.ServiceOrderActivity.EnumToLnString()),
                new DocumentTypeTemplate(DocumentBusinessObjectType.ReferenceActivity.EnumToLnString()),
                new DocumentTypeTemplate(DocumentBusinessObjectType.Item.EnumToLnString()),
                new DocumentTypeTemplate(DocumentBusinessObjectType.SerializedItem.EnumToLnString()),
                new DocumentTypeTemplate(DocumentBusinessObjectType.Inspection.EnumToLnString(), false),
                new DocumentTypeTemplate(DocumentBusinessObjectType.Call.EnumToLnString())
            };
        }

        /// <summary>
        /// Builds the job that requests the service user parameters. It declares Parameter,
        /// ServiceUserTemplate, ServiceUserProfile and SiteOfficeSetting as job types under the
        /// single Parameter BDE. It narrows the profile keys to the current user and decides the
        /// job status from the parameter request made in BeforeDataRequestCallback.
        /// </summary>
        DownSyncJobTemplate CreateParameterJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("Parameter", "Parameter", "ServiceUserTemplate", "ServiceUserProfile", "SiteOfficeSetting")
            {
                FilterKeyListCallback = (x) =>
                {
                    // Profile keys are filtered only when no settings engineer id is configured.
                    // In that case the only ServiceUserProfile keys kept are those whose Key1
                    // equals the backend user id. Keys of other object types always pass through
                    // unchanged.
                    if (x != null && string.IsNullOrEmpty(AppCore.ProfileEnvironmentSettings.SettingsServiceEngineerId))
                    {
                        // The loop walks a copy of the list, so removing entries from x does not
                        // invalidate the enumeration.
                        foreach (var filterKey in x.ToList())
                        {
                            if ((filterKey.ObjectType == "ServiceUserProfile") && filterKey.ObjectType == "ServiceUserProfile")
                            {
                                // The comparison is the ordinal, case-sensitive string inequality
                                // of C#. Example: with BackendUserId "u1", profile keys with Key1
                                // "u1" and "U1" leave only "u1", and "U1" is removed. A null Key1
                                // differs from a non-null user id, so that key is removed as well.
                                if (filterKey.Key1 != AppCore.ProfileEnvironmentSettings.BackendUserId)
                                    x.Remove(filterKey);
                            }
                        }
                    }

                    // The same list instance is returned, changed in place. A null list comes back
                    // as null, and keys of any other object type come back untouched.
                    return x;
                },
                BeforeDataRequestCallback = (s, isInitialLoad) =>
                {
                    // The callback reads only IsSuccess, DataArea and the failure message from
                    // this response. The status it sets is the only effect of the request that is
                    // visible in this method.
                    LnBdeResponseData<ParameterBde> bdeResponse = ParameterBde.RequestParameters();
                    // The job is rejected when the request fails, and also when it succeeds
                    // without a DataArea. The failure message is passed on with the status.
                    if (bdeResponse.IsSuccess && bdeResponse.QueryResponse.DataArea != null)
                        s.Status = SyncServiceStatus.Success;
                    else
                    {
                        s.Status = SyncServiceStatus.Rejected;
                        s.Message = bdeResponse.GetBdeResponseFailureMessage();
                    }

                    // The status object that was passed in is returned. The caller therefore gets
                    // the Status and Message set above on the same instance.
                    return s;
                }
            };

            // The Parameter table is a dummy table with no keys and no fields, so this job stores
            // no rows through the XML parser.
            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(Parameter).Name,
                IsDummyTable = true,
                PrimaryKeys = new TableFields(),
                TableFields = new TableFields()
            };

            return queryJobTemplate;
        }

        /// <summary>
        /// Service orders assigned to the current engineer, with visits, activities, assignments,
        /// hours, costs, inspections and notes as nested sub-jobs. Fields that depend on backend
        /// features are added after construction.
        /// </summary>
        DownSyncJobTemplate CreateServiceOrderJobTemplate()
        {
            // The job type maps the AssignedServiceOrder element to the ServiceOrder type. The key
            // names start with an empty entry, as in the call and tool item jobs, so the order
            // code is the second key name. GenerateDependentObjectsCallback lets ServiceOrder
            // produce further objects from each order. The fetch size of 50 is the smallest among
            // the jobs here that set one: hours and calls use 250, and item signals use 10000.
            var queryJobTemplate = new DownSyncJobTemplate("MobileFieldServiceOrder", "AssignedServiceOrder:ServiceOrder")
            {
                JobDataType = JobDataType.TransactionalData,
                KeepObjectInCache = true,
                KeyNames = new TableFields("", "ServiceOrderId:ServiceOrderCode"),
                FilterParametersCallback = (x, startPosition, maxStringSize) =>
                {
                    // Only orders for this engineer are requested. The engineer id is inserted
                    // into the XML filter as it stands.
                    return string.Format("<ServiceEngineer>{0}</ServiceEngineer>", AppCore.CompanyPreferences.ServiceEngineerId);
                },
                GenerateDependentObjectsCallback = ServiceOrder.GenerateDependentObjects,
                IteratorFetchSize = 50
            };

            // The logical key ServiceOrderCode is marked AutoLogicalKey, and
            // TranslateAutologicalKeysForServiceOrder is the callback registered to translate such
            // keys for this table. The two document templates attach documents of the order
            // itself, keyed by order code, and of the order's Item. Amount elements such as
            // FixedPriceAmount and TaxAmount each fill three columns, one per bracket marker:
            // value, currency and display format.
            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(ServiceOrder).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "ServiceOrderId:ServiceOrderCode:(AutoLogicalKey)"),
                DocumentTypeTemplates = new List<DocumentTypeTemplate>
                {
                    DocumentTypeTemplate.CreateTemplate(_documentTypeTemplates, DocumentBusinessObjectType.ServiceOrder.EnumToLnString(), new TableFields("ServiceOrderId:ServiceOrderCode")),
                    DocumentTypeTemplate.CreateTemplate(_documentTypeTemplates, DocumentBusinessObjectType.Item.EnumToLnString(), new TableFields("Item")),
                },
                TranslateAutologicalKeysForObjectCallback = ServiceOrder.TranslateAutologicalKeysForServiceOrder,
                TableFields = new TableFields(
                    "Pk:(PrimaryKey)",
                    "ServiceOrderId:ServiceOrderCode",
                    "Status:ServiceOrderStatus",
                    "CustomerOrder",
                    "LocationAddress:ServiceOrderLocationAddressCode:{ReadOnly}",
                    "SoldToBusinessPartner",
                    "ShipToBusinessPartner",
                    "SoldToAddress",
                    "SoldToContact",
                    "InvoiceToBusinessPartner",
                    "InvoiceToAddress",
                    "Project:ProjectCode",
                    "ProjectDescription",
                    "ServiceType:ServiceTypeCode",
                    "ServiceDepartment",
                    "ServiceArea:ServiceAreaCode",
                    "PreferredEngineer",
                    "InstallationGroup",
                    "Item",
                    "SerialNumber",
                    "ItemDescription",
                    "ReferenceA",
                    "ReferenceB",
                    "PricingMethod",
                    "FixedPriceAmount:FixedPriceAmountValue:[Value]",
                    "FixedPriceAmount:FixedPriceAmountCurrencyCode:[Currency]",
                    "FixedPriceAmount:FixedPriceAmountDisplayFormat:[DisplayFormat]",
                    "TaxAmount:TaxAmountValue:[Value]",
                    "TaxAmount:TaxAmountCurrencyCode:[Currency]",
                    "TaxAmount:TaxAmountDisplayFormat:[DisplayFormat]",
                    "OrderText",
                    "LocalCurrency:LocalCurrencyCode",
                    "SalesCurrency:SalesCurrencyCode",
                    "SalesCurrencyDisplayFormat:SalesCurrencyDisplayFormat",
                    "ContractCode",
                    "WarrantyType",
                    "WarrantyCode",
                    "OrderDate:<DateTime>",
                    "PlannedStartTime:<DateTime>",
                    "PlannedFinishTime:<DateTime>",
                    "Interrupted:<YesNo>",
                    "SalesRepresentative",
                    "Carrier"
                ),
                SubJobs = new List<XmlParseJobTemplate>
                {
                    new XmlParseJobTemplate
                    {
                        // Visit rows take their parent order key from the enclosing ServiceOrder
                        // level. The visit report file is downloaded in post-processing.
                        TableName = typeof(LNVisit).Name,
                        PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "VisitLineNumber:(AutoLogicalKey)"),
                        TableFields =  new TableFields(
                            "Pk:(PrimaryKey)",
                            "ServiceOrderId:ServiceOrderCode:(ParentKey)",
                            "VisitLineNumber",
                            "ActualStartTime:<DateTime>",
                            "ActualFinishTime:<DateTime>",
                            "Status:{ReadOnly}",
                            "ServiceEngineerCode:ServiceEngineerId",
                            "LocationAddressCode",
                            "VisitReportFilename:VisitReportLocation:[PostProcessing]:<DownloadFile>",
                            "VisitReportTempfile:{WriteAlways}"
                        ),
                        TryCustomReplaceAutoLogicKeysCallback = (upSyncQueue) => LNVisitModel.LNVisitTryCustomReplaceAutoLogicKeys(upSyncQueue),
                        SubJobs = new List<XmlParseJobTemplate>
                        {
                             new XmlParseJobTemplate
                            {
                                // Visit assignments are keyed by the order code and the visit line
                                // number inherited from their parents, plus their own line number.
                                TableName = typeof(LNVisitAssignment).Name,
                                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "AssignmentLineNumber"),
                                TableFields =  new TableFields(
                                    "Pk:(PrimaryKey)",
                                    "ServiceOrderId:ServiceOrderCode:(ParentKey)",
                                    "VisitLineNumber:(ParentKey)",
                                    "AssignmentLineNumber"
                                )
                            }
                        }
                    },
                    new XmlParseJobTemplate
                    {
                        TableName = typeof(Activity).Name,
                        PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "ActivityLineNumber:(AutoLogicalKey)"),
                        DocumentTypeTemplates = new List<DocumentTypeTemplate>
                        {
                            DocumentTypeTemplate.CreateTemplate(_documentTypeTemplates, DocumentBusinessObjectType.ServiceOrderActivity.EnumToLnString(), new TableFields("ServiceOrderId:ServiceOrderCode", "ActivityLineNumber")),
                            DocumentTypeTemplate.CreateTemplate(_documentTypeTemplates, DocumentBusinessObjectType.Item.EnumToLnString(), new TableFields("Item")),
                            DocumentTypeTemplate.CreateTemplate(_documentTypeTemplates, DocumentBusinessObjectType.SerializedItem.EnumToLnString(), new TableFields("Item", "SerialNumber")),
                            DocumentTypeTemplate.CreateTemplate(_documentTypeTemplates, DocumentBusinessObjectType.Item.EnumToLnString(), new TableFields("TopItem")),
                            DocumentTypeTemplate.CreateTemplate(_documentTypeTemplates, DocumentBusinessObjectType.SerializedItem.EnumToLnString(), new TableFields("TopItem", "TopSerialNumber")),
                            DocumentTypeTemplate.CreateTemplate(_documentTypeTemplates, DocumentBusinessObjectType.ReferenceActivity.EnumToLnString(), new TableFields("ReferenceActivity"))
                        },
                        TableFields = new TableFields(
                            "Pk:(PrimaryKey)",
                            "ServiceOrderId:ServiceOrderCode:(ParentKey)",
                            "ActivityLineNumber",
                            "PlannedStartTime:ActivityPlannedStartTime:<DateTime>",
                            "PlannedFinishTime:ActivityPlannedFinishTime:<DateTime>",
                            "EarliestStartTime:<DateTime>",
                            "LatestFinishTime:<DateTime>",
                            "ActivityDuration:<TimeSpan>",
                            "Description",
                            "Status:ActivityStatus",
                            "LocationAddress:ActivityLocationAddressCode",
                            "ServiceType:ServiceTypeCode",
                            "InstallationGroup",
                            "PricingMethod",
                            "FixedPriceAmount:FixedPriceAmountValue:[Value]",
                            "FixedPriceAmount:FixedPriceAmountCurrencyCode:[Currency]",
                            "FixedPriceAmount:FixedPriceAmountDisplayFormat:[DisplayFormat]",
                            "TaxAmount:TaxAmountValue:[Value]",
                            "TaxAmount:TaxAmountCurrencyCode:[Currency]",
                            "TaxAmount:TaxAmountDisplayFormat:[DisplayFormat]",
                            "ProblemPriority:ProblemPriorityValue",
                            "CustomerPriority:CustomerPriorityValue",
                            "SerializedItemPriority:SerializedItemPriorityValue",
                            "Item",
                            "ActivityText",
                            "ProblemText",
                            "SolutionText",
                            "ActualProblemCode",
                            "ReportedProblemCode",
                            "ExpectedProblemCode",
                            "ExpectedSolutionCode",
                            "ActualSolutionCode",
                            "SerialNumber",
                            "ItemDescription",
                            "TopItem",
                            "TopSerialNumber",
                            "Call",
                            "TopItemDescription",
                            "ReferenceActivity",
                            "CoverageType:CoverageTypeCode",
                            "ShipToContact",
                            "ContractCode",
                            "WarrantyType",
                            "WarrantyCode",
                            "Appointment:<YesNo>",
                            "Rental:IsRental:<YesNo>"
                        ),
                        SubJobs = new List<XmlParseJobTemplate>
                        {
                            new XmlParseJobTemplate
                            {
                                // BeforeUpdateCallback lets Assignment adjust an existing row
                                // before the parser updates it.
                                TableName = typeof(Assignment).Name,
                                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "AssignmentLineNumber:(AutoLogicalKey)"),
                                TableFields = new TableFields(
                                    "Pk:(PrimaryKey)",
                                    "ServiceOrderId:ServiceOrderCode:(ParentKey)",
                                    "ActivityLineNumber:(ParentKey)",
                                    "AssignmentLineNumber",
                                    "PlannedStartTime:AssignmentPlannedStartTime:<DateTime>",
                                    "PlannedFinishTime:AssignmentPlannedFinishTime:<DateTime>",
                                    "ActivityDuration:AssignmentDuration:<TimeSpan>",
                                    "PlannedTravelStartTime:{ReadOnly}:<DateTime>",
                                    "PlannedTravelFinishTime:{ReadOnly}:<DateTime>",
                                    "ActualTravelStartTime",
                                    "ActualTravelFinishTime",
                                    "TravelDuration:<TimeSpan>",
                                    "TravelDistance:TravelDistanceValue:[Value]",
                                    "TravelDistance:TravelDistanceUnit:[UOM]",
                                    "TravelDistance:TravelDistanceDisplayFormat:[DisplayFormat]",
                                    "ServiceEngineer:ServiceEngineerId",
                                    "Status:AssignmentStatus",
                                    "ActualStartTime:<DateTime>",
                                    "ActualFinishTime:<DateTime>",
                                    "AcceptTime:<DateTime>",
                                    "CompletionTime:<DateTime>",
                                    "AssignmentText",
                                    "RejectReason:RejectReasonCode",
                                    "RejectTime:<DateTime>"
                                ),
                                BeforeUpdateCallback = Assignment.UpdateAssignmentBeforeParseUpdate
                            },
                            new XmlParseJobTemplate
                            {
                                TableName = typeof(HoursAccounting).Name,
                                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "ServiceEngineer:ServiceEngineerId", "Year", "Period", "HoursAccountingLineNumber:(AutoLogicalKey)"),
                                TableFields = new TableFields(
                                    "Pk:(PrimaryKey)",
                                    "ServiceOrderId:ServiceOrderCode:(ParentKey)",
                                    "ActivityLineNumber:(ParentKey)",
                                    "ServiceEngineer:ServiceEngineerId",
                                    "Year:{ReadOnly}",
                                    "Period:{ReadOnly}",
                                    "HoursAccountingLineNumber",
                                    "LaborLineNumber",
                                    "TravelLineNumber",
                                    "Department:DepartmentCode",
                                    "ServiceTask:ServiceTaskCode",
                                    "LaborType:LaborTypeCode",
                                    "OriginalStartTime:{WriteAlways}:<DateTime>",
                                    "StartTime:{WriteAlways}:<DateTime>",
                                    "TimeZone:{WriteOnly}",
                                    "Duration:<TimeSpan>",
                                    "InvoiceAmount:InvoiceAmountValue:[Value]:{ReadOnly}",
                                    "InvoiceAmount:InvoiceAmountCurrencyCode:[Currency]:{ReadOnly}",
                                    "InvoiceAmount:InvoiceAmountDisplayFormat:[DisplayFormat]:{ReadOnly}",
                                    "TaxAmount:TaxAmountValue:[Value]:{ReadOnly}",
                                    "TaxAmount:TaxAmountCurrencyCode:[Currency]:{ReadOnly}",
                                    "TaxAmount:TaxAmountDisplayFormat:[DisplayFormat]:{ReadOnly}",
                                    "Approved:<YesNo>",
                                    "Processed:<YesNo>",
                                    "CostType",
                                    "CoveredBy:CoveredBy:{ReadOnly}",
                                    "Text:HoursAccountingText"
                                )
                            },
                            new XmlParseJobTemplate
                            {
                                TableName = typeof(LaborCost).Name,
                                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "LaborLineNumber:(AutoLogicalKey)"),
                                TableFields = new TableFields(
                                    "Pk:(PrimaryKey)",
                                    "ServiceOrderId:ServiceOrderCode:(ParentKey)",
                                    "ActivityLineNumber:(ParentKey)",
                                    "LaborLineNumber",
                                    "Status:CostStatus",
                                    "HandledBy:HandledByCode",
                                    "ServiceTask:ServiceTaskCode",
                                    "LaborType:LaborTypeCode",
                                    "IsEstimated:<YesNo>",
                                    "EstimatedDuration:<TimeSpan>",
                                    "ActualDuration:<TimeSpan>",
                                    "InvoiceAmount:InvoiceAmountValue:[Value]",
                                    "InvoiceAmount:InvoiceAmountCurrencyCode:[Currency]",
                                    "InvoiceAmount:InvoiceAmountDisplayFormat:[DisplayFormat]",
                                    "TaxAmount:TaxAmountValue:[Value]",
                                    "TaxAmount:TaxAmountCurrencyCode:[Currency]",
                                    "TaxAmount:TaxAmountDisplayFormat:[DisplayFormat]",
                                    "Text:LaborText",
                                    "CoveredBy:CoveredBy"
                                )
                            },
                            new XmlParseJobTemplate
                            {
                                TableName = typeof(Inspection).Name,
                                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "InspectionGuid:(AutoLogicalKey)"),
                                ImageSizes = new List<SizeInt> { new SizeInt(80, 80) },
                                DocumentTypeTemplates = new List<DocumentTypeTemplate>
                                {
                                    DocumentTypeTemplate.CreateTemplate(_documentTypeTemplates, DocumentBusinessObjectType.Inspection.EnumToLnString(), new TableFields("InspectionGuid"))
                                },
                                TableFields = new TableFields(
                                    "Pk:(PrimaryKey)",
                                    "ServiceOrderId:ServiceOrderCode:(ParentKey)",
                                    "ActivityLineNumber:(ParentKey)",
                                    "InspectionGuid",
                                    "SortLineNumber:{ReadOnly}",
                                    "Status:InspectionStatus",
                                    "Item:ItemCode",
                                    "SerialNumber",
                                    "MeasurementCode",
                                    "Position:PositionCode",
                                    "HandledBy:HandledByCode",
                                    "MeasuredTime:<DateTime>",
                                    "MeasuredValueNumeric",
                                    "MeasuredValueAlphaNumeric",
                                    "PreviousMeasuredValueNumeric",
                                    "PreviousMeasuredValueAlphaNumeric",
                                    "Text",
                                    "IsAllowedToChange:<YesNo>:{ReadOnly}",
                                    "CreationDate"
                                )
                            },
                            new XmlParseJobTemplate
                            {
                                TableName = typeof(OtherCost).Name,
                                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "OtherLineNumber:OtherCostLineNumber:(AutoLogicalKey)"),
                                TableFields = new TableFields(
                                    "Pk:(PrimaryKey)",
                                    "ServiceOrderId:ServiceOrderCode:(ParentKey)",
                                    "ActivityLineNumber:(ParentKey)",
                                    "OtherLineNumber:OtherCostLineNumber",
                                    "Status:CostStatus",
                                    "IsEstimated:<YesNo>",
                                    "HandledBy:HandledByCode",
                                    "CostType:OtherCostType",
                                    "TravelType:OtherCostTravelType",
                                    "Description",
                                    "Item:ItemCode",
                                    "SerialNumber:SerialNumberCode",
                                    "EstimatedFrequency",
                                    "EstimatedQuantity:EstimatedQuantityValue:[Value]:{ReadOnly}",
                                    "EstimatedQuantity:EstimatedQuantityUnitCode:[UOM]:{ReadOnly}",
                                    "EstimatedQuantity:EstimatedQuantityDisplayFormat:[DisplayFormat]:{ReadOnly}",
                                    "ActualFrequency",
                                    "ActualQuantity:ActualQuantityValue:[Value]",
                                    "ActualQuantity:ActualQuantityUnitCode:[UOM]",
                                    "ActualQuantity:ActualQuantityDisplayFormat:[DisplayFormat]",
                                    "ActualDuration:<TimeSpan>",
                                    "InvoiceAmount:InvoiceAmountValue:[Value]",
                                    "InvoiceAmount:InvoiceAmountCurrencyCode:[Currency]",
                                    "InvoiceAmount:InvoiceAmountDisplayFormat:[DisplayFormat]",
                                    "TaxAmount:TaxAmountValue:[Value]",
                                    "TaxAmount:TaxAmountCurrencyCode:[Currency]",
                                    "TaxAmount:TaxAmountDisplayFormat:[DisplayFormat]",
                                    "UnitCostPrice:UnitCostPriceValue:[Value]",
                                    "UnitCostPrice:UnitCostPriceCurrencyCode:[Currency]",
                                    "UnitCostPrice:UnitCostPriceUnit:[UOM]",
                                    "UnitCostPrice:UnitCostPriceDisplayFormat:[DisplayFormat]",
                                    "Text:OtherCostText",
                                     "CoveredBy:CoveredBy"
                                )
                            },
                            new XmlParseJobTemplate
                            {
                                TableName = typeof(MaterialCost).Name,
                                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "MaterialLineNumber:MaterialCostLineNumber:(AutoLogicalKey)"),
                                TableFields = new TableFields(
                                    "Pk:(PrimaryKey)",
                                    "ServiceOrderId:ServiceOrderCode:(ParentKey)",
                                    "ActivityLineNumber:(ParentKey)",
                                    "MaterialLineNumber:MaterialCostLineNumber",
                                    "DeliveryType:{ReadOnly}",
                                    "Source",
                                    "Status:CostStatus",
                                    "IsEstimated:<YesNo>",
                                    "HandledBy:HandledByCode",
                                    "Ownership:Ownership",
                                    "Item:ItemCode",
                                    "SerialNumber:SerialNumberCode",
                                    "LotCode",
                                    "Warehouse:WarehouseCode",
                                    "EstimatedQuantity:EstimatedQuantityValue:[Value]",
                                    "EstimatedQuantity:EstimatedQuantityUnitCode:[UOM]",
                                    "EstimatedQuantity:EstimatedQuantityDisplayFormat:[DisplayFormat]",
                                    "ActualQuantity:ActualQuantityValue:[Value]",
                                    "ActualQuantity:ActualQuantityUnitCode:[UOM]",
                                    "ActualQuantity:ActualQuantityDisplayFormat:[DisplayFormat]",
                                    "ToBeDeliveredQuantity:ToBeDeliveredQuantityValue:[Value]",
                                    "ToBeDeliveredQuantity:ToBeDeliveredQuantityUnitCode:[UOM]",
                                    "ToBeDeliveredQuantity:ToBeDeliveredQuantityDisplayFormat:[DisplayFormat]",
                                    "IssuedQuantity:IssuedQuantityValue:[Value]",
                                    "IssuedQuantity:IssuedQuantityUnitCode:[UOM]",
                                    "IssuedQuantity:IssuedQuantityDisplayFormat:[DisplayFormat]",
                                    "ToChangeQuantity:ToChangeQuantityValue:[Value]",
                                    "ToChangeQuantity:ToChangeQuantityUnitCode:[UOM]",
                                    "ToChangeQuantity:ToChangeQuantityDisplayFormat:[DisplayFormat]",
                                    "InvoiceAmount:InvoiceAmountValue:[Value]",
                                    "InvoiceAmount:InvoiceAmountCurrencyCode:[Currency]",
                                    "InvoiceAmount:InvoiceAmountDisplayFormat:[DisplayFormat]",
                                    "TaxAmount:TaxAmountValue:[Value]",
                                    "TaxAmount:TaxAmountCurrencyCode:[Currency]",
                                    "TaxAmount:TaxAmountDisplayFormat:[DisplayFormat]",
                                    "PurchaseAmount:PurchaseAmountValue:[Value]",
                                    "PurchaseAmount:PurchaseAmountCurrencyCode:[Currency]",
                                    "PurchaseAmount:PurchaseAmountDisplayFormat:[DisplayFormat]",
                                    "CoveredBy:CoveredBy",
                                    "Text:MaterialCostText",
                                    "DeliverOrderedMaterialTo:DeliverOrderedMaterialTo",
                                    "Carrier",
                                    "ReplacementFor:(AutoLogicalKey)",
                                    "ParentItem",
                                    "ParentSerialNumber",
                                    "ParentPosition:Position"
                                ),
                                SubJobs = new List<XmlParseJobTemplate>
                                {
                                    new XmlParseJobTemplate
                                    {
                                        // Material order lines come from the
                                        // "RelatedMaterialOrderLine" element, not from an element
                                        // named after the table. Their parent key chain is order,
                                        // activity and material line.
                                        TableName = typeof(OrderedMaterialServiceOrder).Name,
                                        XmlElementName = "RelatedMaterialOrderLine",
                                        PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "MaterialLineSequenceNumber:MaterialCostLineSequenceNumber"),
                                        TableFields = new TableFields(
                                            "Pk:(PrimaryKey)",
                                            "ServiceOrderId:ServiceOrderCode:(ParentKey)",
                                            "ActivityLineNumber:(ParentKey)",
                                            "MaterialLineNumber:MaterialCostLineNumber:(ParentKey)",
                                            "MaterialLineSequenceNumber:MaterialCostLineSequenceNumber",
                                            "RelatedBusinessObjectType",
                                            "RelatedBusinessObject",
                                            "RelatedBusinessObjectLine",
                                            "RelatedBusinessObjectDetailLine",
                                            "Status:RelatedLineStatus",
                                            "OrderedQuantity:OrderedQuantityValue:[Value]",
                                            "OrderedQuantity:OrderedQuantityUnitCode:[UOM]",
                                            "OrderedQuantity:OrderedQuantityDisplayFormat:[DisplayFormat]",
                                            "ShippedQuantity:ShippedQuantityValue:[Value]",
                                            "ShippedQuantity:ShippedQuantityUnitCode:[UOM]",
                                            "ShippedQuantity:ShippedQuantityDisplayFormat:[DisplayFormat]",
                                            "ReceivedQuantity:ReceivedQuantityValue:[Value]",
                                            "ReceivedQuantity:ReceivedQuantityUnitCode:[UOM]",
                                            "ReceivedQuantity:ReceivedQuantityDisplayFormat:[DisplayFormat]",
                                            "PlannedReceiptDateTime:<DateTime>",
                                            "ShipFromType",
                                            "ShipFromCode",
                                            "ShipToType",
                                            "ShipToCode",
                                            "ShipFromAddress:ShipFromAddressCode",
                                            "ShipToAddress:ShipToAddressCode",
                                            "Carrier:CarrierCode"
                                )
                                    },
                                }
                            },
                            new XmlParseJobTemplate
                            {
                                TableName = typeof(ActivityNote).Name,
                                XmlElementName = "Note",
                                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "BusinessObjectDetailReference", "NoteLineNumber:(AutoLogicalKey)"),
                                TableFields = new TableFields(
                                    "Pk:(PrimaryKey)",
                                    "ServiceOrderId:ServiceOrderCode:(ParentKey)",
                                    "ActivityLineNumber:ActivityLineNumber:(ParentKey)",
                                    "BusinessObjectDetailReference",
                                    "NoteLineNumber",
                                    "CreatedByCode:{ReadOnly}",
                                    "CreatedByName:{ReadOnly}",
                                    "CreationDate:<DateTime>",
                                    "LastModifiedByCode:{ReadOnly}",
                                    "LastModifiedByName:{ReadOnly}",
                                    "LastModificationDate:<DateTime>",
                                    "Subject",
                                    "IsExternalNote:<YesNo>",
                                    "Text"
                                )
                            }
                        }
                    }
                }
            };

            // The condition is also true when CompanyPreferences is null, because a null result
            // compares unequal to false. The multi-site fields are therefore added unless
            // multi-site is known to be off. CreateWarehouseTemplate uses "== true" and the
            // item-by-site jobs use "?? false", so those stay off when preferences are missing.
            if (AppCore.CompanyPreferences?.IsMultiSiteActive() != false)
            {
                // Site columns are appended to the existing field lists. They must be added before
                // the template is returned and used.
                queryJobTemplate.XmlParseJobTemplate.TableFields.AddField("Site");
                // The MaterialCost sub-job is found by table name, two levels down, under the
                // Activity sub-job.
                var materialCostsTemplate = queryJobTemplate.XmlParseJobTemplate.SubJobs.Where(x => x.TableName == typeof(Activity).Name).FirstOrDefault().SubJobs.Where(x => x.TableName == typeof(MaterialCost).Name).FirstOrDefault();
                // Both site columns are added with a bare name, the same spec form as
                // "CustomerOrder" or "Item" in the constructors above. They are added only under
                // the same multi-site condition as the order's Site column.
                materialCostsTemplate.TableFields.AddField("ActualSite");
                materialCostsTemplate.TableFields.AddField("EstimatedSite");
            }
            // The signed-by column is only mapped when the backend reports the optional visit
            // report signing feature.
            if(BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "OptionalSigningOfVisitReport"))
            {
                // The visit sub-job is found by its LNVisit table name at the first sub-job level,
                // which holds only the visit and activity sub-jobs. The feature check runs again
                // each time this template is built.
                queryJobTemplate.XmlParseJobTemplate.SubJobs.Where(x => x.TableName == (typeof(LNVisit).Name)).FirstOrDefault().TableFields.AddField("VisitReportSignedBy");
            }
            return queryJobTemplate;            
        }

        /// <summary>
        /// Serial history for serialized items that exist locally. The top level only carries keys
        /// and is discarded. Inspections and orders with their activities, costs and notes are
        /// stored in the SerialHistory_ tables.
        /// </summary>
        DownSyncJobTemplate CreateSerialHistoryJobTemplate()
        {
            // The job type maps the ServiceSerialHistory element to SerialHistory. The two key
            // names, item and serial number, match the order of the values returned by
            // FilterCreateKeyListCallback and the Key1 and Key2 checks in FilterKeyListCallback.
            var serialHistoryJobTemplate = new DownSyncJobTemplate("MFS_SerialHistory", "ServiceSerialHistory:SerialHistory")
            {
                JobDataType = JobDataType.LogicalData,
                KeyNames = new TableFields("Item:ItemCode", "SerialNumber:SerialNumberCode"),
                FilterParametersCallback = (x, startPosition, maxStringSize) =>
                {
                    // When exactly one filter key is present, the manual download start date is
                    // used. Otherwise the automatic serial history start date is used.
                    DateTime startDate = x.FilterKeys.Count() == 1 ? AppCore.ProfileEnvironmentSettings.GetSerialHistoryManualDownloadStartDate() : AppCore.ProfileEnvironmentSettings.GetSerialHistoryStartDate();

                    // The start date is formatted with DateTimeUtils.StringFormatToIsoUtc and
                    // placed in a HistoryStartDate element. The filter keys themselves are not
                    // written into this XML.
                    return string.Format("<HistoryStartDate>{0}</HistoryStartDate>", DateTimeUtils.StringFormatToIsoUtc(startDate));
                },
                BeforeDataRequestCallback = (s, isInitialLoad) =>
                {
                    // Old serial history is cleaned up before each non-initial request, starting
                    // from the configured cleanup start date. The initial load skips this step.
                    if (!isInitialLoad)
                    {
                        // The cleanup runs on the shared data connection with the configured
                        // cleanup start date. The status object is returned unchanged on both
                        // paths.
                        SerialHistoryModel.CleanSerialHistory(CommonAppCore.DataConnection, AppCore.ProfileEnvironmentSettings.GetSerialHistoryCleanupStartDate());
                    }
                    return s;
                },
                InitialDownSync = false,
                FilterKeyListCallback = (x) =>
                {
                    // A null list is returned as null without any checks.
                    if (x != null)
                    {
                        // If automatic download is switched off, every key is removed, so no
                        // serial history is requested through this list.
                        if(!AppCore.ProfileEnvironmentSettings.MustAutoDownloadSerialHistory)
                        {
                            // Clearing the list the caller passed in means the caller sees that
                            // same list, now empty, not a new object.
                            x.Clear();
                            return x;
                        }

                        // The serialized item list is read once, before the loop, and each key is
                        // then matched against it in memory.
                        var items = SerialHistorySerializedItem.GetSerialializedItems(CommonAppCore.DataConnection);
                        // The copy made by ToList lets keys be removed from x inside the loop.
                        // Example: with keys (A,1) and (B,2) and only (A,1) stored locally, just
                        // (A,1) is left. The search is linear over items for each key, so the cost
                        // grows with the number of keys times the number of local serialized
                        // items.
                        foreach (var filterKey in x.ToList())
                        {
                            // A key is kept only if a local serialized item has the same Key1 and
                            // Key2, which are item and serial number.
                            if (items.FirstOrDefault(y => y.Key1 == filterKey.Key1 && y.Key2 == filterKey.Key2) == null)
                            {
                                x.Remove(filterKey);
                            }
                        }
                    }
                    return x;
                },
                FilterCreateKeyListCallback = (objectKey) =>
                {
                    // null is returned when no object key is given, so no key list is built in
                    // that case.
                    string[] ret = null;
                    if (objectKey != null)
                    {
                        // The combined object key is resolved to a serialized item. Item code and
                        // serial number are returned in the same order as KeyNames.
                        var item = SerializedItem.GetSerializedItemFromCombinedKey(CommonAppCore.DataConnection, objectKey);
                        // The array order, item code then serial number, follows KeyNames, which
                        // lists Item:ItemCode before SerialNumber:SerialNumberCode.
                        ret = new string[] { item.ItemCode, item.SerialNumber };                    
                    }
                    return ret;
                }
            };
            // No other parse template in this class sets DiscardThisLevel. The top level still
            // declares item and serial number as its logical key, the same pair of values that the
            // key list carries.
            serialHistoryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(serialHistoryJobTemplate.BdeName)
            {
                TableName = typeof(SerialHistory_SerializedItem).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "Item:ItemCode", "SerialNumber:SerialNumberCode"),
                DiscardThisLevel = true,
                TableFields = new TableFields(
                "Pk:(PrimaryKey)",
                    "Item:ItemCode",
                    "SerialNumber:SerialNumberCode"),
                SubJobs = new List<XmlParseJobTemplate>
                {
                    new XmlParseJobTemplate
                    {
                        // Every sub-job in this tree sets CanHandleIdenticalRecords and names its
                        // XML element with XmlElementName. InspectionGuid is mapped twice: once to
                        // its own column, and once to ManuallyRetrieved with the <LiteralString|0>
                        // marker. The visit report template job uses the same marker form to give
                        // TemplateType a fixed text. The BeforeUpdateCallback here has an empty
                        // body, so no step runs before an inspection row is updated.
                        TableName = typeof(SerialHistory_Inspection).Name,
                        XmlElementName = "Inspection",
                        CanHandleIdenticalRecords = true,
                        PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "InspectionGuid"),
                        TableFields = new TableFields(
                            "Pk:(PrimaryKey)",
                            "InspectionGuid",
                            "InspectionGuid:ManuallyRetrieved:<LiteralString|0>",
                            "OrderCode",
                            "OrderType",
                            "ActivityLineNumber",
                            "Item:ItemCode",
                            "SerialNumber:SerialNumberCode",
                            "Status:InspectionStatus",
                            "MeasurementCode",
                            "Position:PositionCode",
                            "MeasuredOn:MeasuredTime:<DateTime>",
                            "MeasuredValueNumeric",
                            "MeasuredValueAlphanumeric:MeasuredValueAlphaNumeric",
                            "InspectionText:Text",
                            "HandledBy:HandledByCode"),
                        BeforeUpdateCallback = (primaryChildKeys, tableFields) =>
                        {
                        }
                    },
                    new XmlParseJobTemplate
                    {
                        TableName = typeof(SerialHistory_Order).Name,
                        XmlElementName = "Order",
                        CanHandleIdenticalRecords = true,
                        PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "OrderCode", "OrderType"),
                        TableFields = new TableFields(
                            "Pk:(PrimaryKey)",
                            "OrderType",
                            "OrderCode",
                            "Item:ItemCode",
                            "SerialNumber:SerialNumberCode",
                            "SoldToBusinessPartner:SoldToBusinessPartnerCode",
                            "ServiceTypeCode",
                            "ProjectCode",
                            "ProjectDescription",
                            "PlannedStartTime:<DateTime>",
                            "PlannedFinishTime:<DateTime>",
                            "OrderText"),
                        SubJobs = new List<XmlParseJobTemplate>
                        {
                            new XmlParseJobTemplate
                            {
                                // Activities take OrderCode and OrderType from the enclosing Order
                                // level as parent keys, because the order's own key is that pair
                                // of values. An activity row is therefore identified by order
                                // code, order type and activity line number together.
                                TableName = typeof(SerialHistory_Activity).Name,
                                XmlElementName = "Activity",
                                CanHandleIdenticalRecords = true,
                                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "ActivityLineNumber"),
                                TableFields = new TableFields(
                                    "Pk:(PrimaryKey)",
                                    "OrderCode:(ParentKey)",
                                    "OrderType:(ParentKey)",
                                    "ActivityLineNumber",
                                    "Item:ItemCode",
                                    "SerialNumber:SerialNumberCode",
                                    "Description",
                                    "PlannedStartTime:ActivityPlannedStartTime:<DateTime>",
                                    "PlannedFinishTime:ActivityPlannedFinishTime:<DateTime>",
                                    "ContractCode",
                                    "WarrantyType",
                                    "WarrantyCode",
                                    "ActivityText"),
                                SubJobs = new List<XmlParseJobTemplate>
                                {
                                    new XmlParseJobTemplate
                                    {
                                        // Assignment, labor, material, other cost and note rows
                                        // all carry order code, order type and activity line
                                        // number as parent keys. Among them, only the other cost
                                        // and note keys are marked AutoLogicalKey.
                                        TableName = typeof(SerialHistory_Assignment).Name,
                                        XmlElementName = "Assignment",
                                        CanHandleIdenticalRecords = true,
                                        PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "AssignmentLineNumber"),
                                        TableFields = new TableFields(
                                            "Pk:(PrimaryKey)",
                                            "OrderCode:(ParentKey)",
                                            "OrderType:(ParentKey)",
                                            "ActivityLineNumber:(ParentKey)",
                                            "AssignmentLineNumber",
                                            "ServiceEngineerId",
                                            "AssignmentText")
                                    },
                                    new XmlParseJobTemplate
                                    {
                                        TableName = typeof(SerialHistory_LaborCost).Name,
                                        XmlElementName = "LaborCost",
                                        CanHandleIdenticalRecords = true,
                                        PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "LaborLineNumber"),
                                        TableFields = new TableFields(
                                            "Pk:(PrimaryKey)",
                                            "OrderCode:(ParentKey)",
                                            "OrderType:(ParentKey)",
                                            "ActivityLineNumber:(ParentKey)",
                                            "LaborLineNumber",
                                            "TaskCode:ServiceTaskCode",
                                            "ActualDuration:<TimeSpan>")
                                    },
                                    new XmlParseJobTemplate
                                    {
                                        TableName = typeof(SerialHistory_MaterialCost).Name,
                                        XmlElementName = "MaterialCost",
                                        CanHandleIdenticalRecords = true,
                                        PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "MaterialLineNumber:MaterialCostLineNumber"),
                                        TableFields = new TableFields(
                                            "Pk:(PrimaryKey)",
                                            "OrderCode:(ParentKey)",
                                            "OrderType:(ParentKey)",
                                            "ActivityLineNumber:(ParentKey)",
                                            "MaterialLineNumber:MaterialCostLineNumber",
                                            "Source:SourceCode",
                                            "ItemCode",
                                            "SerialNumber:SerialNumberCode",
                                            "ActualQuantity:ActualQuantityValue:[Value]",
                                            "ActualQuantity:ActualQuantityUnitCode:[UOM]",
                                            "ActualQuantity:ActualQuantityDisplayFormat:[DisplayFormat]")
                                    },
                                    new XmlParseJobTemplate
                                    {
                                        TableName = typeof(SerialHistory_OtherCost).Name,
                                        XmlElementName = "OtherCost",
                                        CanHandleIdenticalRecords = true,
                                        PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "OtherLineNumber:OtherCostLineNumber:(AutoLogicalKey)"),
                                        TableFields = new TableFields(
                                            "Pk:(PrimaryKey)",
                                            "OrderCode:(ParentKey)",
                                            "OrderType:(ParentKey)",
                                            "ActivityLineNumber:(ParentKey)",
                                            "OtherLineNumber:OtherCostLineNumber",
                                            "CostType:OtherCostType",
                                            "TravelType:OtherCostTravelType",
                                            "Description",
                                            "Item:ItemCode",
                                            "SerialNumber:SerialNumberCode",
                                            "ActualFrequency",
                                            "ActualQuantity:ActualQuantityValue:[Value]",
                                            "ActualQuantity:ActualQuantityUnitCode:[UOM]",
                                            "ActualQuantity:ActualQuantityDisplayFormat:[DisplayFormat]",
                                            "ActualDuration:<TimeSpan>")
                                    },
                                    new XmlParseJobTemplate
                                    {
                                        TableName = typeof(SerialHistory_Note).Name,
                                        XmlElementName = "Note",
                                        CanHandleIdenticalRecords = true,
                                        PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "BusinessObjectDetailReference", "NoteLineNumber:(AutoLogicalKey)"),
                                        TableFields = new TableFields(
                                            "Pk:(PrimaryKey)",
                                            "OrderCode:(ParentKey)",
                                            "OrderType:(ParentKey)",
                                            "ActivityLineNumber:(ParentKey)",
                                            "BusinessObjectDetailReference",
                                            "NoteLineNumber",
                                            "CreatedByCode:{ReadOnly}",
                                            "CreatedByName:{ReadOnly}",
                                            "CreationDate",
                                            "LastModifiedByCode:{ReadOnly}",
                                            "LastModifiedByName:{ReadOnly}",
                                            "LastModificationDate",
                                            "Subject",
                                            "IsExternalNote:<YesNo>",
                                            "Text")
                                    }
                                }
                            }
                        }
                    }
                }
            };
            return serialHistoryJobTemplate;
        }

        /// <summary>
        /// Hours for the current employee within the viewing period. The job runs outside the
        /// initial sync, keys by employee and registration day, and asks again for days that fall
        /// outside the period the server already covered.
        /// </summary>
        DownSyncJobTemplate CreateHoursJobTemplate()
        {
            // The key names are employee and registration day. The Hours table's own key is
            // employee, year, period, transaction type and line number.
            // FilterCreateKeyListCallback bridges the two by reading the stored Hours row. The
            // fetch size of 250 matches the call job.
            var queryJobTemplate = new DownSyncJobTemplate("MFS_Hours", "Hours")
            {
                JobDataType = JobDataType.TransactionalData,
                KeepObjectInCache = true,
                KeyNames = new TableFields("Employee", "RegistrationDate"),
                IteratorFetchSize = 250,
                InitialDownSync = false,
                FilterParametersCallback = (x, startPosition, maxStringSize) =>
                {
                    // The Employee element holds the engineer id from company preferences. The
                    // value is read each time the callback runs, not once when the template is
                    // built.
                    return string.Format("<Employee>{0}</Employee>", AppCore.CompanyPreferences.ServiceEngineerId);
                },
                FilterExpressionCallback = () =>
                {
                    // The two conditions are combined with AND, so rows must satisfy both bounds.
                    var filter = new FilterExpression()
                    {
                        Operator = FieldOperator.And
                    };

                    // The range is half-open: [start, end + 1 day). A whole end day is included
                    // even if the dates carry a time. Example: a period from 1 Mar to 7 Mar gives
                    // RegistrationDate >= 1 Mar and < 8 Mar.
                    DateTime viewingPeriodStartDate = HoursBusinessRules.GetViewingPeriodStartDate();
                    DateTime viewingPeriodEndDate = HoursBusinessRules.GetViewingPeriodEndDate();

                    // The start bound uses the same SQLite date format as the end bound and as the
                    // Key2 values created for period changes, so the filter, the key list and the
                    // period keys share one date layout.
                    filter.FieldExpressions.Add(new FilterFieldExpression()
                    {
                        Key = "RegistrationDate",
                        Operator = ComparerOperator.GreaterOrEqual,
                        Value = DateTimeUtils.FormatDateForSqlite(viewingPeriodStartDate)
                    });

                    // AddDays(1) turns the inclusive end day into an exclusive bound. With an end
                    // of day 7 the bound is day 8, so registrations up to the end of day 7 pass.
                    filter.FieldExpressions.Add(new FilterFieldExpression()
                    {
                        Key = "RegistrationDate",
                        Operator = ComparerOperator.Less,
                        Value = DateTimeUtils.FormatDateForSqlite(viewingPeriodEndDate.AddDays(1))
                    });
                    return filter;
                },
                FilterKeyListCallback = (x) =>
                {
                    // A null list is returned unchanged. The viewing period is read once per call,
                    // before the loop, so every key in one call is checked against the same
                    // bounds.
                    if (x != null)
                    {
                        // This uses the same half-open range as FilterExpressionCallback, so keys
                        // and local rows are limited to the same days.
                        DateTime viewingPeriodStartDate = HoursBusinessRules.GetViewingPeriodStartDate();
                        DateTime viewingPeriodEndDate = HoursBusinessRules.GetViewingPeriodEndDate();

                        foreach (var filterKey in x.ToList())
                        {
                            // The initial MinValue is never read, because TryParse always assigns
                            // its out argument, whether or not parsing succeeds.
                            DateTime registrationDate = DateTime.MinValue;

                            // A key whose Key2 does not parse as a date is never removed.
                            if (DateTime.TryParse(filterKey.Key2, out registrationDate))
                            {
                                // Example: for a viewing period from day 1 to day 7, a key dated
                                // day 0 lies below the start and a key dated day 8 reaches the
                                // exclusive bound, so both are removed while day 7 stays. TryParse
                                // applies the current culture's date rules to Key2.
                                if (registrationDate < viewingPeriodStartDate || registrationDate >= viewingPeriodEndDate.AddDays(1))
                                {
                                    x.Remove(filterKey);
                                }
                            }
                        }
                    }
                    return x;
                },
                FilterCreateKeyListCallback = (objectKey) =>
                {
                    // The object key is read as an Hours row from the local database. The returned
                    // pair follows KeyNames: employee first, registration day second.
                    string[] ret = null;
                    if (objectKey != null)
                    {
                        // A missing Hours row gives a null key list. Otherwise the registration
                        // day is formatted the same way as the Key2 values built in
                        // HandlePeriodChangeCallback.
                        var hours = CommonAppCore.DataConnection.Read<Hours>(objectKey);
                        if (hours != null)
                        {
                            // The day is taken from the row's StartTime, not from its
                            // RegistrationDate column.
                            ret = new string[] { hours.Employee, DateTimeUtils.FormatDateForSqlite(hours.StartTime.Value) };
                        }
                    }
                    return ret;
                },
                GetPeriodCallback = () => { return new Period() { StartDate = HoursBusinessRules.GetViewingPeriodStartDate(), EndDate = HoursBusinessRules.GetViewingPeriodEndDate() }; },
                HandlePeriodChangeCallback = (downSyncJobTemplate, actualPeriod) =>
                {
                    // The server sync period records which days were already downloaded for this
                    // job name.
                    var serverSyncPeriod = SyncPeriod.GetSyncPeriod(CommonAppCore.DataConnection, downSyncJobTemplate.JobName);

                    // A missing start or end falls back to today (UTC). All values are cut to
                    // whole dates, so the loop steps one day at a time.
                    DateTime startDate = (actualPeriod.StartDate ?? DateTimeUtils.GetUtcNow()).Date;
                    // Example: a period with no end date and a start three days ago gives four
                    // days, from that start through today. Both ends are included, because the
                    // loop below runs while filterDate is at most endDate.
                    DateTime endDate = (actualPeriod.EndDate ?? DateTimeUtils.GetUtcNow()).Date;
                    // If no server period is stored, MaxValue and MinValue make every day count as
                    // outside it, so the whole period is requested. Example: the requested period
                    // is 1 to 5 Mar and the server covered 2 to 3 Mar, so keys are created for 1,
                    // 4 and 5 Mar.
                    DateTime actualStartDate = (serverSyncPeriod?.ActualStartDate ?? DateTime.MaxValue).Date;
                    // If the stored period has a start but no end, actualEndDate becomes MinValue.
                    // Every day is then later than it, so all days are requested. A stored end
                    // without a start likewise puts every day before MaxValue.
                    DateTime actualEndDate = (serverSyncPeriod?.ActualEndDate ?? DateTime.MinValue).Date;

                    // The key uses the employee code of the backend user, not the engineer id used
                    // in FilterParametersCallback. If no employee is found, the code is null.
                    string employeeCode = ((Employee)EmployeeModel.GetEmployeeForUserCode(CommonAppCore.CommonProfileEnvironmentSettings.BackendUserId))?.EmployeeCode;

                    // The list holds one SyncObject per day not yet covered. It is returned even
                    // when empty, for example when the end date lies before the start date and the
                    // loop never runs.
                    var periodChangeFilters = new List<SyncObject>();

                    var filterDate = startDate;

                    while (filterDate <= endDate)
                    {
                        // A day is requested if it lies before the covered start or after the
                        // covered end. Days inside the covered range, both ends included, are
                        // skipped.
                        if (filterDate < actualStartDate || filterDate > actualEndDate)
                        {
                            var syncObject = new SyncObject();
                            // The key type is the XML name of the job's first type, which is
                            // "Hours" here.
                            syncObject.ObjectType = downSyncJobTemplate.JobTypes[0].XmlName;
                            // Key1 is null when no employee was found for the backend user, and
                            // such keys are still added to the list.
                            syncObject.Key1 = employeeCode;
                            syncObject.Key2 = DateTimeUtils.FormatDateForSqlite(filterDate);

                            periodChangeFilters.Add(syncObject);
                        }

                        filterDate = filterDate.AddDays(1).Date;
                    }

                    return periodChangeFilters;
                },
                AutoSelectionAttributes = false
            };

            // BeforeParseCallback passes the parse cache, the deleted-records flag and the current
            // date to Hours.PreParseDelete, which runs on the shared data connection before rows
            // are parsed. This template sets MustHandleDeletedRecords to false. Year and Period
            // are marked ReadOnly although they are part of the logical key, and StartTime and
            // OriginalStartTime are marked WriteAlways.
            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(Hours).Name,
                BeforeParseCallback = (cache, mustHandleDeletedRecords, currentDate) => { Hours.PreParseDelete(CommonAppCore.DataConnection, cache, mustHandleDeletedRecords, currentDate); },
                MustHandleDeletedRecords = false,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "Employee", "Year", "Period", "TransactionType", "HoursLineNumber:(AutoLogicalKey)"),
                TableFields = new TableFields(
                    "Pk:(PrimaryKey)",
                    "Employee",
                    "TransactionType",
                    "Year:{ReadOnly}",
                    "Period:{ReadOnly}",
                    "HoursLineNumber",
                    "LaborTypeCode",
                    "RegistrationDate:<DateTime>",
                    "OriginalStartTime:{WriteAlways}:<DateTime>",
                    "StartTime:{WriteAlways}:<DateTime>",
                    "Duration:<TimeSpan>",
                    "Approved:<YesNo>",
                    "Processed:<YesNo>",
                    "GeneralTaskCode",
                    "ServiceHoursCostType",
                    "ServiceTaskCode",
                    "ServiceOrderID:ServiceOrderCode",
                    "ActivityLineNumber",
                    "ActivityDescription")
            };
            return queryJobTemplate;
        }

        /// <summary>
        /// On-order quantities and ordered material lines per warehouse and item. The job only runs
        /// when the backend has bench stock or ordered materials.
        /// </summary>
        DownSyncJobTemplate CreateServiceInventoryOrderJobTemplate()
        {
            // This job calls the MFS_WarehouseItemInventory BDE but stores its rows in
            // ServiceInventoryOrder. CreateWarehouseItemInventoryJobTemplate calls
            // MFS_ItemInventoryByWarehouse and stores rows in WarehouseItemInventory, so the two
            // are easy to mix up. When the PerformanceImprovements feature is active, this job is
            // left out of the initial down-sync, the same rule as the warehouse item job.
            var queryJobTemplate = new DownSyncJobTemplate("MFS_WarehouseItemInventory", "WarehouseItemInventory:ServiceInventoryOrder")
            {
                JobDataType = JobDataType.TransactionalData,
                KeepObjectInCache = true,
                KeyNames = new TableFields("WarehouseCode", "ItemCode"),
                AutoSelectionAttributes = false,
                InitialDownSync = !FeatureActive.Instance.IsActive("PerformanceImprovements"),
                FilterParametersCallback = (x, startPosition, maxStringSize) =>
                {
                    // Ordered materials are always requested. The flag is the literal text "true".
                    return string.Format("<GetOrderedMaterials>{0}</GetOrderedMaterials>", "true");
                },
                IsFunctionalitySupportedByBackend = BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "BenchStock") || BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "OrderedMaterials")
            };

            // The on-order quantity columns are ReadOnly, while the OrderedQuantity value and unit
            // are WriteOnly. After parsing, ServiceInventoryOrder.DeleteNonCarWarehouseRecords
            // runs. It is one of the three cleanup calls that the service car job also makes after
            // its own parse.
            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(ServiceInventoryOrder).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "WarehouseCode", "ItemCode"),
                TableFields = new TableFields(
                "Pk:(PrimaryKey)",
                "WarehouseCode",
                "ItemCode",
                "OnOrderQuantity:OnOrderQuantityValue:[Value]:{ReadOnly}",
                "OnOrderQuantity:OnOrderQuantityUnitCode:[UOM]:{ReadOnly}",
                "OnOrderQuantity:OnOrderQuantityDisplayFormat:[DisplayFormat]:{ReadOnly}",
                "OrderedQuantity:OrderedQuantityValue:[Value]:{WriteOnly}",
                "OrderedQuantity:OrderedQuantityUnitCode:[UOM]:{WriteOnly}"),
                AfterParseCallback = () => ServiceInventoryOrder.DeleteNonCarWarehouseRecords(CommonAppCore.DataConnection),
                SubJobs = new List<XmlParseJobTemplate>
                {
                    new XmlParseJobTemplate
                    {
                        // Material order lines arrive in MaterialOrderLine elements and inherit
                        // warehouse and item codes as parent keys. Their own key has four parts:
                        // order origin, order number, line number and line sequence number. This
                        // sub-job runs its own cleanup call on OrderedMaterialServiceCar after
                        // parsing.
                        XmlElementName = "MaterialOrderLine",
                        TableName = typeof(OrderedMaterialServiceCar).Name,
                        PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "OrderOrigin", "OrderNumber", "OrderLineNumber", "OrderLineSequenceNumber"),
                        TableFields = new TableFields(
                            "Pk:(PrimaryKey)",
                            "WarehouseCode:(ParentKey)",
                            "ItemCode:(ParentKey)",
                            "OrderOrigin",
                            "OrderNumber",
                            "OrderLineNumber",
                            "OrderLineSequenceNumber",
                            "OrderedQuantity:OrderedQuantityValue:[Value]",
                            "OrderedQuantity:OrderedQuantityUnitCode:[UOM]",
                            "OrderedQuantity:OrderedQuantityDisplayFormat:[DisplayFormat]",
                            "ShippedQuantity:ShippedQuantityValue:[Value]",
                            "ShippedQuantity:ShippedQuantityUnitCode:[UOM]",
                            "ShippedQuantity:ShippedQuantityDisplayFormat:[DisplayFormat]",
                            "ReceivedQuantity:ReceivedQuantityValue:[Value]",
                            "ReceivedQuantity:ReceivedQuantityUnitCode:[UOM]",
                            "ReceivedQuantity:ReceivedQuantityDisplayFormat:[DisplayFormat]",
                            "PlannedReceiptDateTime:<DateTime>",
                            "ShipFromType",
                            "ShipFromCode",
                            "Status",
                            "Carrier:CarrierCode"
                        ),                        
                        AfterParseCallback = () => OrderedMaterialServiceCar.DeleteNonCarWarehouseRecords(CommonAppCore.DataConnection)
                    }
                }
            };

            return queryJobTemplate;
        }

        /// <summary>
        /// Open calls taken by the current backend user. Only the listed attributes are selected.
        /// </summary>
        DownSyncJobTemplate CreateCallJobTemplate()
        {
            // The BDE is ServiceCall_v2, and the job type maps the AssignedServiceCall element to
            // Call. Each selection attribute carries the BDE name as prefix. The parse template
            // also declares callOrigin and callerName as WriteOnly columns, and those two are not
            // in the selection list.
            var queryJobTemplate = new DownSyncJobTemplate("ServiceCall_v2", "AssignedServiceCall:Call")
            {
                JobDataType = JobDataType.TransactionalData,
                KeepObjectInCache = true,
                KeyNames = new TableFields("", "callID:CallCode"),
                AutoSelectionAttributes = false,
                SelectionAttributes = new[]
                {
                    "ServiceCall_v2.callID",
                    "ServiceCall_v2.soldToBusinessPartner",
                    "ServiceCall_v2.item",
                    "ServiceCall_v2.serialNumber",
                    "ServiceCall_v2.problemDescription",
                    "ServiceCall_v2.proposedActivity",
                    "ServiceCall_v2.callDuration",
                    "ServiceCall_v2.executionStartTime",
                    "ServiceCall_v2.executionFinishTime",
                    "ServiceCall_v2.expectedProblem",
                    "ServiceCall_v2.expectedSolution",
                    "ServiceCall_v2.commentText",
                    "ServiceCall_v2.reportedTime",
                    "ServiceCall_v2.callStatus",
                    "ServiceCall_v2.callTaker"
                },
                IteratorFetchSize = 250,
                FilterExpressionCallback = (() =>
                {
                    // The filter is rebuilt on every call, so a change of backend user id is
                    // picked up by the next request.
                    var filter = new FilterExpression
                    {
                        FieldExpressions =
                        {
                            new FilterFieldExpression
                            {
                                // The three conditions select calls taken by the backend user,
                                // except those with Solved or Accept status. The status names are
                                // converted with AddDotsAndMakeLowercaseWords to match the
                                // server's format.
                                Key = "callTaker",
                                Operator = ComparerOperator.Equal,
                                Value = AppCore.ProfileEnvironmentSettings.BackendUserId
                            },
                            new FilterFieldExpression
                            {
                                Key = "callStatus",
                                Operator = ComparerOperator.NotEqual,
                                Value = Call.Status.Solved.ToString().AddDotsAndMakeLowercaseWords()
                            },
                            new FilterFieldExpression
                            {
                                Key = "callStatus",
                                Operator = ComparerOperator.NotEqual,
                                Value = Call.Status.Accept.ToString().AddDotsAndMakeLowercaseWords()
                            }
                        }
                    };
                    return filter;
                })
            };

            // callID is both the logical key and marked AutoLogicalKey, and
            // Call.TranslateAutologicalKeysForCall is the registered translation callback, the
            // same pattern as the service order job. Call documents are attached by the call code.
            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(Call).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "callID:CallCode:(AutoLogicalKey)"),
                TableFields = new TableFields(
                    "Pk:(PrimaryKey)",
                    "callID:CallCode",
                    "soldToBusinessPartner:SoldToBusinessPartnerCode",
                    "item:ItemCode",
                    "serialNumber:SerialNumber",
                    "problemDescription:Description",
                    "proposedActivity:RequiredActivityCode",
                    "callDuration:ActivityDuration:<TimeSpan>",
                    "executionStartTime:EarliestStartTime:<DateTime>",
                    "executionFinishTime:LatestFinishTime:<DateTime>",
                    "expectedProblem:ExpectedProblemCode",
                    "expectedSolution:ExpectedSolutionCode",
                    "commentText:Comment",
                    "reportedTime:ReportedTime:<DateTime>",
                    "callStatus:CallStatus:{ReadOnly}",
                    "callTaker:CallTaker",
                    "callOrigin:Origin:{WriteOnly}",
                    "callerName:CallerName:{WriteOnly}"
                ),
                DocumentTypeTemplates = new List<DocumentTypeTemplate>
                 {
                    DocumentTypeTemplate.CreateTemplate(_documentTypeTemplates, DocumentBusinessObjectType.Call.EnumToLnString(), new TableFields("callID:CallCode")),
                },
                TranslateAutologicalKeysForObjectCallback = Call.TranslateAutologicalKeysForCall
            };

            return queryJobTemplate;
        }

        /// <summary>
        /// Business partners with nested sold-to and invoice-to data. The selection attributes
        /// reach into the picture element and into the SoldToBusinessPartner and
        /// InvoiceToBusinessPartner components by dotted path. Each of those components fills its
        /// own child table.
        /// </summary>
        DownSyncJobTemplate CreateBusinessPartnerJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("BusinessPartner_v3", nameof(BusinessPartner))
            {
                KeyNames = new TableFields("businessPartnerCode:BusinessPartnerCode"),
                AutoSelectionAttributes = false,
                SelectionAttributes = new[]
                {
                    "BusinessPartner_v3.businessPartnerCode",
                    "BusinessPartner_v3.name",
                    "BusinessPartner_v3.status",
                    "BusinessPartner_v3.picture.UUID",
                    "BusinessPartner_v3.picture.StandardUUID",
                    "BusinessPartner_v3.picture.LastModificationDate",
                    "BusinessPartner_v3.address",
                    "BusinessPartner_v3.contact",
                    "BusinessPartner_v3.SoldToBusinessPartner.soldToBusinessPartnerStatus",
                    "BusinessPartner_v3.SoldToBusinessPartner.soldToBusinessPartnerSystemLanguage",
                    "BusinessPartner_v3.InvoiceToBusinessPartner.invoiceToBusinessPartnerDepartment",
                    "BusinessPartner_v3.InvoiceToBusinessPartner.invoiceToBusinessPartnerCurrency"
                }
            };
            // The three picture columns take UUID, standard UUID and modification date from the
            // same picture element, and ImageSizes lists a single 300 by 300 size. After parsing,
            // a DeferredRefreshAgenda event is published on the shared event bus with this service
            // as argument, as in the service type and address jobs.
            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(BusinessPartner).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "businessPartnerCode:BusinessPartnerCode"),
                AfterParseCallback = () => CommonAppCore.EventBus.Publish(new DeferredRefreshAgenda(this)),
                ImageSizes = new List<SizeInt> { new SizeInt(300, 300) },
                TableFields = new TableFields(
                    "businessPartnerCode:BusinessPartnerCode",
                    "name:Name",
                    "status:Status",
                    "picture:ImageUUId:[UUID]:<ImageUUId>",
                    "picture:ImageStandardUUId:[StandardUUID]:<ImageStandardUUId>",
                    "picture:ImageLastModificationDate:[LastModificationDate]:<ImageModificationDate>",
                    "address:AddressCode",
                    "contact:Contact"
                ),
                SubJobs = new List<XmlParseJobTemplate>
                {
                    new XmlParseJobTemplate
                    {
                        // Sold-to and invoice-to rows have no primary keys of their own. They are
                        // linked to the partner only through the business partner code parent key.
                        TableName = typeof(SoldToBusinessPartner).Name,
                        TableFields = new TableFields("businessPartnerCode:BusinessPartnerCode:(ParentKey)", "soldToBusinessPartnerStatus:Status", "soldToBusinessPartnerSystemLanguage:LanguageCode")
                    },
                    new XmlParseJobTemplate
                    {
                        TableName = typeof(InvoiceToBusinessPartner).Name,
                        TableFields = new TableFields("businessPartnerCode:BusinessPartnerCode:(ParentKey)", "invoiceToBusinessPartnerDepartment:DepartmentCode", "invoiceToBusinessPartnerCurrency:CurrencyCode")
                    }
                }
            };
            return queryJobTemplate;
        }

        /// <summary>
        /// Service types keyed by code. The servicePriority element is stored in the OrderProcedure
        /// column, and problemAndSolutionRequired is read as a yes/no value.
        /// </summary>
        DownSyncJobTemplate CreateServiceTypeJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("ServiceType_V2", "ServiceType")
            {
                KeyNames = new TableFields("serviceTypeCode:ServiceTypeCode")
            };

            // This is one of three parse templates in the class, with business partner and
            // address, that publish DeferredRefreshAgenda after parsing.
            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(ServiceType).Name,
                AfterParseCallback = () => CommonAppCore.EventBus.Publish(new DeferredRefreshAgenda(this)),
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "serviceTypeCode:ServiceTypeCode"),
                TableFields = new TableFields(
                    "serviceTypeCode:ServiceTypeCode",
                    "description:Description",
                    "problemAndSolutionRequired:ProblemAndSolutionRequired:<YesNo>",
                    "coverageTypeCode:CoverageTypeCode",
                    "servicePriority:OrderProcedure"
                )
            };

            return queryJobTemplate;
        }

        /// <summary>
        /// Items are requested through the MFS_Item BDE under the ServiceItem type, with automatic
        /// selection attributes and two image sizes, 300 by 300 and 80 by 80.
        /// </summary>
        DownSyncJobTemplate CreateItemJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("MFS_Item", "ServiceItem")            
            {
                KeyNames = new TableFields("ItemCode"),
                AutoSelectionAttributes = true
            };

            // Service price and sales price each fill four columns: value, currency, display
            // format and unit of measure.
            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(Item).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "ItemCode"),
                ImageSizes = new List<SizeInt> { new SizeInt(300, 300), new SizeInt(80, 80) },
                TableFields = new TableFields(
                    "ItemCode",
                    "Description",
                    "ItemType",
                    "ItemTypeSpecification",
                    "InventoryUnit:InventoryUnitCode",
                    "Picture:ImageUUId:[UUID]:<ImageUUId>",
                    "Picture:ImageStandardUUId:[StandardUUID]:<ImageStandardUUId>",
                    "Picture:ImageLastModificationDate:[LastModificationDate]:<ImageModificationDate>",
                    "ServiceItemIndicator:IsServiceItem:<YesNo>",
                    "SerialControlIndicator:IsSerialized:<YesNo>",
                    "LotControlledIndicator:IsLotControlled:<YesNo>",
                    "ServiceDepartment:ServiceDepartmentCode",
                    "DeliveryType",
                    "ServiceItemGroup",
                    "ServicePrice:ServicePriceValue:[Value]",
                    "ServicePrice:ServicePriceCurrencyCode:[Currency]",
                    "ServicePrice:ServicePriceDisplayFormat:[DisplayFormat]",
                    "ServicePrice:ServicePriceUnitCode:[UOM]",
                    "SalesPrice:SalesPriceValue:[Value]",
                    "SalesPrice:SalesPriceCurrencyCode:[Currency]",
                    "SalesPrice:SalesPriceDisplayFormat:[DisplayFormat]",
                    "SalesPrice:SalesPriceUnitCode:[UOM]",
                    "Ownership:Ownership",
                    "Warehouse:WarehouseCode"
                )
            };

            // Optional item columns are mapped only when the backend reports the matching feature.
            if (BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "RepairableItem"))
            {
                queryJobTemplate.XmlParseJobTemplate.TableFields.AddField("IsRepairable:<YesNo>");
            }

            if(BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "ItemSignals"))
            {
                // The ItemSignals feature also gates the item signal job, so the ItemSignalCode
                // column and the ItemSignal table appear under the same condition.
                queryJobTemplate.XmlParseJobTemplate.TableFields.AddField("ItemSignal:ItemSignalCode");
            }
            return queryJobTemplate;
        }

        /// <summary>
        /// Per-office or per-site item settings, keyed by item, office and site. The job is marked
        /// supported only when company preferences exist and report multi-site as active. Missing
        /// preferences give false.
        /// </summary>
        DownSyncJobTemplate CreateItemByOfficeOrSiteJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("MFS_ItemsByOfficeOrSite", "ItemByOfficeOrSite:ItemByOfficeOrSite")
            {
                KeyNames = new TableFields("ItemCode", "Office", "Site"),
                AutoSelectionAttributes = true,
                IsFunctionalitySupportedByBackend = (AppCore.CompanyPreferences?.IsMultiSiteActive() ?? false),
            };

            // The price fields repeat the four-column layout of the item job: value, currency,
            // display format and unit.
            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(ItemByOfficeOrSite).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "ItemCode", "Office", "Site"),
                TableFields = new TableFields(
                    "ItemCode",
                    "Office",
                    "Site",
                    "DeliveryType",
                    "Ownership",
                    "ServicePrice:ServicePriceValue:[Value]",
                    "ServicePrice:ServicePriceCurrencyCode:[Currency]",
                    "ServicePrice:ServicePriceDisplayFormat:[DisplayFormat]",
                    "ServicePrice:ServicePriceUnitCode:[UOM]",
                    "SalesPrice:SalesPriceValue:[Value]",
                    "SalesPrice:SalesPriceCurrencyCode:[Currency]",
                    "SalesPrice:SalesPriceDisplayFormat:[DisplayFormat]",
                    "SalesPrice:SalesPriceUnitCode:[UOM]",
                    "Warehouse:WarehouseCode"
                )
            };
            return queryJobTemplate;
        }

        /// <summary>
        /// Item and site pairs. UseKeyGeneratedResponseCallBack returns true for every key, the
        /// same as in the lot job. The warehouse item job instead returns false for keys with blank
        /// parts.
        /// </summary>
        DownSyncJobTemplate CreateItemBySiteJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("MFS_ItemsBySite", "ItemBySite:ItemsBySite")
            {
                KeyNames = new TableFields("ItemCode", "Site"),
                AutoSelectionAttributes = true,
                IsFunctionalitySupportedByBackend = (AppCore.CompanyPreferences?.IsMultiSiteActive() ?? false),
                UseKeyGeneratedResponseCallBack = (filterKey) => { return true; }
            };

            // Only item code and site are stored, and both are part of the key.
            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(ItemBySite).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "ItemCode", "Site"),
                TableFields = new TableFields(
                    "ItemCode",
                    "Site"
                )
            };
            return queryJobTemplate;
        }

        /// <summary>
        /// Supported only when company preferences exist and IsItemsByBusinessPartnerImplemented is
        /// true. Rows are keyed by the ItemByBusinessPartnerId element, stored as a GUID column,
        /// not by item and partner.
        /// </summary>
        DownSyncJobTemplate CreateItemByBusinessPartnerJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("MFS_ItemsByBusinessPartner", nameof(ItemByBusinessPartner))
            {
                KeyNames = new TableFields("ItemByBusinessPartnerId:ItemByBusinessPartnerGuid"),
                AutoSelectionAttributes = false,
                IsFunctionalitySupportedByBackend = (AppCore.CompanyPreferences?.IsItemsByBusinessPartnerImplemented ?? false),
            };
            // EffectiveDate and ExpiryDate are date-times, and Active is a yes/no value stored as
            // IsActive. The sub-job repeats Active, MaterialWarehouse and DeliveryType for each
            // office or site.
            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(ItemByBusinessPartner).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "ItemByBusinessPartnerId:ItemByBusinessPartnerGuid"),
                TableFields = new TableFields(
                    "ItemGroup",
                    "Item:ItemCode",
                    "SoldToBusinessPartner:SoldToBusinessPartnerCode",
                    "ShipToBusinessPartner:ShipToBusinessPartnerCode",
                    "EffectiveDate:<DateTime>",
                    "ExpiryDate:<DateTime>",
                    "Active:IsActive:<YesNo>",
                    "ItemByBusinessPartnerId:ItemByBusinessPartnerGuid",
                    "MaterialWarehouse:MaterialWarehouseCode",
                    "DeliveryType",
                    "Ownership"
                ),

                SubJobs = new List<XmlParseJobTemplate>
                {
                    new XmlParseJobTemplate
                    {
                        // Per-office or per-site rows come from the "ItemsByOfficeOrSite" element
                        // and are keyed by office and site under their parent GUID.
                        TableName = typeof(ItemByBusinessPartnerByOfficeOrSite).Name,
                        XmlElementName = "ItemsByOfficeOrSite",
                        PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "Office", "Site"),
                        TableFields = new TableFields(
                            "ItemByBusinessPartnerId:ItemByBusinessPartnerGuid:(ParentKey)",
                            "Active:IsActive:<YesNo>",
                            "Office",
                            "Site",
                            "MaterialWarehouse:MaterialWarehouseCode",
                            "DeliveryType"
                        )
                        }
                    }
            };
            return queryJobTemplate;
        }
        /// <summary>
        /// Tool types from the ToolTypes BDE are stored in ToolItem, and the serial-numbered tools
        /// of each type in ToolsByToolType. The key names begin with an empty entry, as in the
        /// service order and call jobs.
        /// </summary>
        DownSyncJobTemplate CreateToolItemJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("ToolTypes", "ToolItem")
            {
                KeyNames = new TableFields("", "toolType:ItemCode")
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(ToolItem).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "toolType:ItemCode"),
                TableFields = new TableFields(
                    "toolType:ItemCode",
                    "toolDescription:Description"
                ),
                SubJobs = new List<XmlParseJobTemplate>
                {
                    new XmlParseJobTemplate
                    {
                        // Each tool row inherits the tool type as its parent key and is keyed by
                        // its serial number. The three usage flags are stored as given, without a
                        // <YesNo> marker.
                        TableName = typeof(ToolsByToolType).Name,
                        PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "toolSerialNumber:SerialNumber"),
                        TableFields = new TableFields(
                            "toolType:ItemCode:(ParentKey)",
                            "toolSerialNumber:SerialNumber",
                            "toolUsedInProduction:InProduction",
                            "toolUsedInService:InService",
                            "toolUsedInMaintenance:InMaintenance"
                        )
                    }
                }
            };

            return queryJobTemplate;
        }

        /// <summary>
        /// Serialized items requested by an explicit key list. The keys are turned into a where
        /// clause that is split over several requests when it grows too long.
        /// </summary>
        DownSyncJobTemplate CreateSerializedItemJobTemplate()
        {
            // FilterParametersCallbackContainsWhereClause marks the returned text as a where
            // clause. GenerateDependentObjectsCallback lets SerializedItem produce further objects
            // from each record.
            var queryJobTemplate = new DownSyncJobTemplate("MFS_SerializedItem", "SerializedItem")
            {
                JobDataType = JobDataType.TransactionalData,
                KeyNames = new TableFields("ItemCode", "SerialNumber"),
                FilterParametersCallback = (x, startPosition, maxStringSize) =>
                {
                    // retVal stays null when the request carries no filter keys.
                    // FilterCriteriaCount is still set to -1 in that case.
                    string retVal = null;
                    var sb = new StringBuilder();
                    // conditionSeparator is empty before the first group and " OR " after it, so
                    // the clause never starts with OR.
                    var conditionSeparator = "";
                    // -1 means all remaining keys fit into this request. Otherwise the value is
                    // the number of key groups included, counted from startPosition, and the
                    // caller continues from there.
                    x.FilterCriteriaCount = -1;

                    // keyGroupCount counts only the groups added in this call and starts at zero
                    // whatever startPosition is.
                    int keyGroupCount = 0;
                    if (x.FilterKeys != null)
                    {
                        // Keys before startPosition were handled by earlier requests.
                        foreach (var filterKeysList in x.FilterKeys.Skip(startPosition))
                        {
                            // Example with key names ItemCode and SerialNumber and groups (A,1)
                            // and (B,2): the clause becomes (ItemCode = 'A' AND SerialNumber =
                            // '1') OR (ItemCode = 'B' AND SerialNumber = '2').
                            sb.Append(conditionSeparator).Append("(");
                            string keysSeparator = "";
                            // keysInd pairs the n-th key of a group with the n-th key name. Each
                            // group must list its keys in KeyNames order and hold no more keys
                            // than KeyNames has.
                            int keysInd = 0;
                            foreach (var key in filterKeysList.Keys)
                            {
                                // XML special characters are escaped first. Then each escaped
                                // apostrophe is doubled, because the value sits inside a quoted
                                // literal. Example: O'Neil becomes O&apos;&apos;Neil.
                                var keyCode = Utils.ConvertXmlSpecialCharacters(key.KeyCode).Replace("&apos;", "&apos;&apos;");
                                // The key name comes from x.Template, the template passed with the
                                // request, not from the queryJobTemplate variable.
                                sb.Append(keysSeparator)
                                    .Append(x.Template.KeyNames.List[keysInd].XmlName).Append(" = ")
                                    .Append("'").Append(keyCode).Append("'");
                                keysSeparator = " AND ";
                                keysInd++;
                            }
                            sb.Append(")");
                            conditionSeparator = " OR ";
                            keyGroupCount++;

                            // The limit is checked after a group is appended, so a clause can be
                            // longer than maxStringSize by one key group.
                            if (sb.Length > maxStringSize)
                            {
                                // If the group that crosses the limit is the last key, nothing
                                // remains, so FilterCriteriaCount stays -1.
                                if (x.FilterKeys.Last().Equals(filterKeysList))
                                {
                                    break;
                                }

                                // Example: with maxStringSize 60, startPosition 0 and three groups
                                // of about 40 characters each, the first group stays under 60 and
                                // the second pushes the length past it. The second group is not
                                // the last, so FilterCriteriaCount becomes 2 and the third group
                                // is left for a later request.
                                x.FilterCriteriaCount = keyGroupCount;
                                break;
                            }
                        }

                        // The clause is wrapped in a WhereClause element. An empty FilterKeys
                        // list, or a startPosition past its end, gives an empty WhereClause
                        // element, not null.
                        retVal = string.Format("<WhereClause>{0}</WhereClause>", sb.ToString());
                    }

                    return retVal;
                },
                FilterParametersCallbackContainsWhereClause = true,
                GenerateDependentObjectsCallback = SerializedItem.GenerateDependentObjects,
                AutoSelectionAttributes = false
            };

            // No other parse template in this class sets ParseCommitTreshold. Images use the same
            // two sizes as items.
            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                ParseCommitTreshold = 10000,
                TableName = typeof(SerializedItem).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "ItemCode", "SerialNumber"),
                ImageSizes = new List<SizeInt> { new SizeInt(300, 300), new SizeInt(80, 80) },
                TableFields = new TableFields(
                    "Pk:(PrimaryKey)",
                    "ItemCode",
                    "SerialNumber",
                    "Description",
                    "Status",
                    "DummySerialNumber:<YesNo>",
                    "AlternateSerialNumber",
                    "TopItem",
                    "TopSerialNumber",
                    "LotCode",
                    "ServiceItemIndicator:IsServiceItem:<YesNo>",
                    "Picture:ImageUUId:[UUID]:<ImageUUId>",
                    "Picture:ImageStandardUUId:[StandardUUID]:<ImageStandardUUId>",
                    "Picture:ImageLastModificationDate:[LastModificationDate]:<ImageModificationDate>",
                    "SoldToContactCode",
                    "TechnicalContactCode",
                    "OperatorContactCode",
                    "LocationAddressCode",
                    "LocationInformation",
                    "ActualLocationType",
                    "ActualLocationCode",
                    "OwnerCode",
                    "InUseByBusinessPartner",
                    "InstallationGroupCode"
                )
            };
            // The installation time and in-use-by-contact columns are mapped only when the backend
            // reports those features.
            if (BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "SerialInstallationTime"))
            {
                // InstallationTime is read as a date-time. InUseByContactCode below uses a bare
                // name, like the other contact code columns.
                queryJobTemplate.XmlParseJobTemplate.TableFields.AddField("InstallationTime:<DateTime>");
            }
            if (BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "InUseByContact"))
            {
                queryJobTemplate.XmlParseJobTemplate.TableFields.AddField("InUseByContactCode");
            }

            return queryJobTemplate;
        }

        /// <summary>
        /// Lots per item from the Lot BDE under the LotsByItem type, keyed by item and lot code.
        /// UseKeyGeneratedResponseCallBack accepts every key.
        /// </summary>
        DownSyncJobTemplate CreateLotsJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("Lot", "LotsByItem:Lot")
            {
                KeyNames = new TableFields("item:ItemCode", "lotCode:LotCode"),
                AutoSelectionAttributes = true,
                UseKeyGeneratedResponseCallBack = (filterKey) => { return true; }
            };

            // The table holds only the two key columns.
            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(Lot).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "item:ItemCode", "lotCode:LotCode"),
                TableFields = new TableFields(
                    "item:ItemCode",
                    "lotCode:LotCode")

            };
            return queryJobTemplate;
        }
        /// <summary>
        /// Warehouse and item pairs. InitialDownSync follows the same PerformanceImprovements rule
        /// as the service inventory order job.
        /// </summary>
        DownSyncJobTemplate CreateWarehouseItemJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("MFS_WarehouseItem", "WarehouseItem")
            {
                KeyNames = new TableFields("WarehouseCode", "ItemCode"),
                AutoSelectionAttributes = true,
                InitialDownSync = !FeatureActive.Instance.IsActive("PerformanceImprovements"),
                UseKeyGeneratedResponseCallBack = (filterKey) =>
                {
                    // A key with a blank warehouse or a blank item gets no key-generated response.
                    if (string.IsNullOrWhiteSpace(filterKey.Key1) || string.IsNullOrWhiteSpace(filterKey.Key2))
                        return false;
                    // Example: key (W1, I1) returns true, while (W1, " ") or (null, I1) returns
                    // false, because IsNullOrWhiteSpace treats null, empty and blank text alike.
                    return true;
                }
            };

            // After parsing, WarehouseItem.DeleteNonCarWarehouseRecords runs. The service car job
            // also calls it after its own parse, so this cleanup runs after either job.
            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(WarehouseItem).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "WarehouseCode", "ItemCode"),
                TableFields = new TableFields(
                    "WarehouseCode",
                    "ItemCode"),
                AfterParseCallback = () => WarehouseItem.DeleteNonCarWarehouseRecords(CommonAppCore.DataConnection)
            };
            return queryJobTemplate;
        }

        /// <summary>
        /// Supported only when the backend reports InstallationGroups.
        /// GenerateDependentObjectsCallback lets InstallationGroup produce further objects from
        /// each group.
        /// </summary>
        DownSyncJobTemplate CreateInstallationGroupJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("MFS_InstallationGroup", nameof(InstallationGroup))
            {
                JobDataType = JobDataType.TransactionalData,
                KeyNames = new TableFields("InstallationGroup:InstallationGroupCode"),
                GenerateDependentObjectsCallback = InstallationGroup.GenerateDependentObjects,
                AutoSelectionAttributes = false,
                IsFunctionalitySupportedByBackend = BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "InstallationGroups"),
            };

            // The group stores a picture in three columns and lists one 80 by 80 image size. Its
            // installations are a sub-job keyed by line within the group.
            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(InstallationGroup).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "InstallationGroup:InstallationGroupCode"),
                ImageSizes = new List<SizeInt> { new SizeInt(80, 80) },
                TableFields = new TableFields(
                    "Pk:(PrimaryKey)",
                    "InstallationGroup:InstallationGroupCode",
                    "Description",
                    "Owner",
                    "Department",
                    "InUseByBusinessPartner",
                    "LocationAddress",
                    "ServiceArea",
                    "PreferredEngineer",
                    "ResponsibleEngineer",
                    "SoldToContactCode",
                    "InUseByContactCode",
                    "OperatorContactCode",
                    "Picture:ImageUUId:[UUID]:<ImageUUId>",
                    "Picture:ImageStandardUUId:[StandardUUID]:<ImageStandardUUId>",
                    "Picture:ImageLastModificationDate:[LastModificationDate]:<ImageModificationDate>"
                ),
                SubJobs = new List<XmlParseJobTemplate>
                {
                    new XmlParseJobTemplate
                    {
                        // Installations are keyed by line within their group. The group code is
                        // inherited as the parent key.
                        TableName = typeof(Installation).Name,
                        XmlElementName = "Installation",
                        PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "Line:Line:(AutoLogicalKey)"),
                        TableFields = new TableFields(
                            "Pk:(PrimaryKey)",
                            "InstallationGroup:InstallationGroupCode:(ParentKey)",
                            "Line",
                            "Item",
                            "SerialNumber",
                            "NumberOfItems",
                            "Status",
                            "StatusTime:StatusTime:<DateTime>"
                        )
                            }
                }
            };
            return queryJobTemplate;
        }
        /// <summary>
        /// Physical breakdown rows per parent item, parent serial number and position, supported
        /// only when the backend reports PhysicalBreakdown. In the table key, Position is also
        /// marked AutoLogicalKey.
        /// </summary>
        DownSyncJobTemplate CreatePhysicalBreakdownJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("MFS_PhysicalBreakdown", "PhysicalBreakdown")
            {
                JobDataType = JobDataType.TransactionalData,
                KeyNames = new TableFields("ParentItem:ParentItem", "ParentSerialNumber:ParentSerialNumber", "Position:Position"),
                AutoSelectionAttributes = false,
                IsFunctionalitySupportedByBackend = BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "PhysicalBreakdown"),
            };

            // This is the only field list in the class built from Field objects instead of spec
            // strings. Its constructor arguments carry the same information that spec strings
            // elsewhere write as (PrimaryKey), [Value], [UOM], [DisplayFormat] and <DateTime>.
            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(PhysicalBreakdown).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "ParentItem:ParentItem", "ParentSerialNumber:ParentSerialNumber", "Position:Position:(AutoLogicalKey)"),
                ImageSizes = new List<SizeInt> { new SizeInt(80, 80) },
                TableFields = new TableFields(new List<Field>
                {
                    new Field("Pk", "Pk", keyFieldType: Field.KeyType.PrimaryKey),
                    new Field("ParentItem", "ParentItem"),
                    new Field("ParentSerialNumber", "ParentSerialNumber"),
                    new Field("Position", "Position"),
                    new Field("Item", "Item"),
                    new Field("SerialNumber", "SerialNumber"),
                    new Field("ReferenceDesignator", "ReferenceDesignator"),
                    new Field("Description", "Description"),
                    new Field("Quantity", "QuantityValue", Field.XmlValueType.Value),
                    new Field("Quantity", "QuantityUnitCode", Field.XmlValueType.UOM),
                    new Field("Quantity", "QuantityDisplayFormat", Field.XmlValueType.DisplayFormat),
                    new Field("Lot", "Lot"),
                    new Field("Status", "Status"),
                    new Field("StatusTime", "StatusTime", specialFieldType: Field.SpecialValueType.DateTime),
                })
            };
            return queryJobTemplate;
        }
        
        /// <summary>
        /// Addresses are not part of the initial sync. Later syncs request only address codes that
        /// already exist locally.
        /// </summary>
        DownSyncJobTemplate CreateAddressJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("Address_v3", "Address")
            {
                JobDataType = JobDataType.LogicalData,
                KeyNames = new TableFields("addressCode:AddressCode"),
                InitialDownSync = false,
                AutoSelectionAttributes = true,
                FilterKeyListCallback = (x) =>
                {
                    if (x != null)
                    {
                        // All local address codes are loaded once per call, before the loop,
                        // rather than once per key.
                        var allAddresses = Address.GetAllAddressCodes(CommonAppCore.DataConnection);
                        foreach (var filterKey in x.ToList())
                        {
                            // Keys whose code is not among the local address codes are dropped.
                            if (!allAddresses.Contains(filterKey.Key1))
                            {
                                x.Remove(filterKey);
                            }
                        }
                    }
                    return x;
                }
            };

            // Besides street and city data, the table stores GPS coordinates, a time zone and ten
            // formatted address lines.
            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(Address).Name,
                AfterParseCallback = () => CommonAppCore.EventBus.Publish(new DeferredRefreshAgenda(this)),
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "addressCode:AddressCode"),
                TableFields = new TableFields(
                    "addressCode:AddressCode",
                    "name:Name",
                    "streetName:Street",
                    "houseNumber:HouseNumber",
                    "POBoxNumber:PoBoxNumber",
                    "postalCode:PostalCode",
                    "telephone:Telephone",
                    "faxNumber:Fax",
                    "city:City",
                    "cityDescription:CityDescription",
                    "country:Country",
                    "countryDescription:CountryDescription",
                    "stateOrProvince:StateProvince",
                    "stateOrProvinceDescription:StateProvinceDescription",
                    "timeZone:TimeZone",
                    "gpsLatitude:GpsLatitude",
                    "gpsLongitude:GpsLongitude",
                    "formattedAddressLine01:FormattedAddressLine01",
                    "formattedAddressLine02:FormattedAddressLine02",
                    "formattedAddressLine03:FormattedAddressLine03",
                    "formattedAddressLine04:FormattedAddressLine04",
                    "formattedAddressLine05:FormattedAddressLine05",
                    "formattedAddressLine06:FormattedAddressLine06",
                    "formattedAddressLine07:FormattedAddressLine07",
                    "formattedAddressLine08:FormattedAddressLine08",
                    "formattedAddressLine09:FormattedAddressLine09",
                    "formattedAddressLine10:FormattedAddressLine10",
                    "fullAddress:FullAddress"
                )
            };

            // The country telephone column is mapped only when the backend reports the
            // "AddressCountryPhone" feature.
            if (BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "AddressCountryPhone"))
            {
                // countryTelephone is appended after construction, like the other feature-gated
                // columns. The feature is checked each time the template is built.
                queryJobTemplate.XmlParseJobTemplate.TableFields.AddField("countryTelephone:CountryTelephone");
            }

            return queryJobTemplate;
        }

        /// <summary>
        /// Employees keyed by employee code. The loginCode element is stored as UserCode, and the
        /// picture fills three image columns with one 80 by 80 size.
        /// </summary>
        DownSyncJobTemplate CreateEmployeeJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("Employee_v2", "Employee")
            {
                KeyNames = new TableFields("employeeCode:EmployeeCode")
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(Employee).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "employeeCode:EmployeeCode"),
                ImageSizes = new List<SizeInt> { new SizeInt(80, 80) },
                TableFields = new TableFields(
                        "employeeCode:EmployeeCode",
                        "loginCode:UserCode",
                        "picture:ImageUUId:[UUID]:<ImageUUId>",
                        "picture:ImageStandardUUId:[StandardUUID]:<ImageStandardUUId>",
                        "picture:ImageLastModificationDate:[LastModificationDate]:<ImageModificationDate>",
                        "fullName:Name",
                        "department:DepartmentCode",
                        "serviceCar:ServiceCarCode",
                        "hoursPerWeek:EmploymentHoursPerWeek",
                        "telephoneNumber:Telephone",
                        "emailAddress:Email"
                     ),
            };

            // The mobile telephone column is gated on the "SalesRepresentative" feature, not on a
            // telephone feature.
            if (BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "SalesRepresentative"))
            {
                // mobileTelephoneNumber is stored as MobileTelephone, next to the always-mapped
                // telephone and email columns.
                queryJobTemplate.XmlParseJobTemplate.TableFields.AddField("mobileTelephoneNumber:MobileTelephone");
            }
            return queryJobTemplate;
        }

        /// <summary>
        /// Problem codes from the Problem_V2 BDE under job type ProblemCode. The two usage flags
        /// are read as yes/no values.
        /// </summary>
        DownSyncJobTemplate CreateProblemJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("Problem_V2", "ProblemCode")
            {
                KeyNames = new TableFields("problemCode:ProblemCode")
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(Problem).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "problemCode:ProblemCode"),
                TableFields = new TableFields(
                    "problemCode:ProblemCode",
                    "description:Description",
                    "usedAsActualProblem:UsedAsActualProblem:<YesNo>",
                    "usedAsExpectedProblem:UsedAsExpectedProblem:<YesNo>"
                )
            };
            return queryJobTemplate;
        }

        /// <summary>
        /// Solution codes from the Solution_V2 BDE under job type SolutionCode, with the same two
        /// yes/no usage flags as problems.
        /// </summary>
        DownSyncJobTemplate CreateSolutionJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("Solution_V2", "SolutionCode")
            {
                KeyNames = new TableFields("solutionCode:SolutionCode")
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(Solution).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "solutionCode:SolutionCode"),
                TableFields = new TableFields(
                    "solutionCode:SolutionCode",
                    "description:Description",
                    "usedAsActualSolution:UsedAsActualSolution:<YesNo>",
                    "usedAsExpectedSolution:UsedAsExpectedSolution:<YesNo>"
                )
            };

            return queryJobTemplate;
        }

        /// <summary>
        /// Measurement types with automatic selection attributes and an 80 by 80 image size.
        /// measurementType is stored in the Type column and measurementUnit in UnitCode.
        /// </summary>
        DownSyncJobTemplate CreateMeasurementTypeJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("ServiceMeasurementType_V2", "MeasurementType")
            {
                KeyNames = new TableFields("measurementCode:MeasurementCode"),
                AutoSelectionAttributes = true
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(MeasurementType).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "measurementCode:MeasurementCode"),
                ImageSizes = new List<SizeInt> { new SizeInt(80, 80) },
                TableFields = new TableFields(
                    "measurementCode:MeasurementCode",
                    "measurementType:Type",
                    "measurementUnit:UnitCode",
                    "description:Description",
                    "instructionText:InstructionText"
                )
            };
            return queryJobTemplate;
        }

        /// <summary>
        /// Service tasks. taskDuration is read as a TimeSpan, and text is stored as TaskText.
        /// </summary>
        DownSyncJobTemplate CreateServiceTaskTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("ServiceTask_V2", "ServiceTask")
            {
                KeyNames = new TableFields("serviceTaskCode:ServiceTaskCode"),
                AutoSelectionAttributes = true
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(ServiceTask).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "serviceTaskCode:ServiceTaskCode"),
                TableFields = new TableFields(
                    "serviceTaskCode:ServiceTaskCode",
                    "description:Description",
                    "laborRateCode:LaborRateCode",
                    "taskDuration:TaskDuration:<TimeSpan>",
                    "text:TaskText"
                )
            };

            return queryJobTemplate;
        }

        /// <summary>
        /// General tasks with their labor type. AutoSelectionAttributes is not set here, so the
        /// template keeps its default.
        /// </summary>
        DownSyncJobTemplate CreateGeneralTaskTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("GeneralTask_v2", "GeneralTask")
            {
                KeyNames = new TableFields("generalTaskCode:GeneralTaskCode")
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(GeneralTask).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "generalTaskCode:GeneralTaskCode"),
                TableFields = new TableFields(
                    "generalTaskCode:GeneralTaskCode",
                    "description:Description",
                    "laborType:LaborTypeCode"
                )
            };

            return queryJobTemplate;
        }

        /// <summary>
        /// Item signals, supported only when the backend reports ItemSignals. The fetch size of
        /// 10000 is the largest set in this class.
        /// </summary>
        DownSyncJobTemplate CreateItemSignalTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("ItemSignal_v2", "ItemSignal")
            {
                KeyNames = new TableFields("itemSignalCode:Code"),
                IteratorFetchSize = 10000,
                AutoSelectionAttributes = true,
                IsFunctionalitySupportedByBackend = BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "ItemSignals")
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(ItemSignal).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "itemSignalCode:Code"),
                TableFields = new TableFields(
                    "itemSignalCode:Code",
                    "description:Description",
                    "useInService:UseInService"
                )
            };

            return queryJobTemplate;
        }

        /// <summary>
        /// Measurement values are keyed by measurement code and value line together, so a row is
        /// identified by both. default is stored in the Default column.
        /// </summary>
        DownSyncJobTemplate CreateMeasurementValueJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("ServiceMeasurementValues", "MeasurementValue")
            {
                KeyNames = new TableFields("measurementType:MeasurementCode", "measurementValueLine:Value"),
                AutoSelectionAttributes = true
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(MeasurementValue).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "measurementType:MeasurementCode", "measurementValueLine:Value"),
                TableFields = new TableFields(
                    "measurementType:MeasurementCode",
                    "measurementValueLine:Value",
                    "measurementValue:Description",
                    "default:Default"
                )
            };

            return queryJobTemplate;
        }

        /// <summary>
        /// Positions from ServicePositions, keyed by position code and carrying only a description.
        /// </summary>
        DownSyncJobTemplate CreateMeasurementPositionJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("ServicePositions", "ServicePosition")
            {
                KeyNames = new TableFields("position:PositionCode"),
                AutoSelectionAttributes = true
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(MeasurementPosition).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "position:PositionCode"),
                TableFields = new TableFields(
                    "position:PositionCode",
                    "description:Description")
            };
            return queryJobTemplate;
        }

        /// <summary>
        /// Measurement units keyed by unit code, with a description.
        /// </summary>
        DownSyncJobTemplate CreateMeasurementUnitJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("ServiceMeasurementUnit_V2", "MeasurementUnit")
            {
                KeyNames = new TableFields("measurementUnitCode:UnitCode"),
                AutoSelectionAttributes = true
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(MeasurementUnit).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "measurementUnitCode:UnitCode"),
                TableFields = new TableFields(
                    "measurementUnitCode:UnitCode",
                    "description:Description"
                )
            };

            return queryJobTemplate;
        }

        /// <summary>
        /// The WageType_v2 BDE fills LaborType: wageTypeCode becomes LaborTypeCode and overtime
        /// becomes OvertimeCode.
        /// </summary>
        DownSyncJobTemplate CreateLaborTypeTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("WageType_v2", "LaborType")
            {
                KeyNames = new TableFields("wageTypeCode:LaborTypeCode"),
                AutoSelectionAttributes = true
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(LaborType).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "wageTypeCode:LaborTypeCode"),
                TableFields = new TableFields(
                    "wageTypeCode:LaborTypeCode",
                    "description:Description",
                    "overtime:OvertimeCode"
                )
            };

            return queryJobTemplate;
        }

        /// <summary>
        /// Priorities keyed by priorityCode, which is stored in PriorityValue.
        /// </summary>
        DownSyncJobTemplate CreatePriorityTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("Priority_v2", "Priority")
            {
                KeyNames = new TableFields("priorityCode:PriorityValue"),
                AutoSelectionAttributes = true
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(Priority).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "priorityCode:PriorityValue"),
                TableFields = new TableFields(
                    "priorityCode:PriorityValue",
                    "description:Description"
                )
            };

            return queryJobTemplate;
        }

        /// <summary>
        /// Warehouses with description, address and warehouse type.
        /// </summary>
        DownSyncJobTemplate CreateWarehouseTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("Warehouse_v2", "Warehouse")
            {
                KeyNames = new TableFields("warehouse:WarehouseCode"),
                AutoSelectionAttributes = true
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(Warehouse).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "warehouse:WarehouseCode"),
                TableFields = new TableFields(
                    "warehouse:WarehouseCode",
                    "warehouseDescription:Description",
                    "warehouseAddress:AddressCode",
                    "warehouseWarehouseType:WarehouseType"
                )
            };

            // The site column is added only when multi-site is known to be active, unlike the
            // service order job.
            if(AppCore.CompanyPreferences?.IsMultiSiteActive() == true)
            {
                // warehouseSite is stored in the Site column.
                queryJobTemplate.XmlParseJobTemplate.TableFields.AddField("warehouseSite:Site");
            }

            return queryJobTemplate;
        }

        /// <summary>
        /// Departments with their address and service warehouse codes.
        /// </summary>
        DownSyncJobTemplate CreateDepartmentTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("Department_v2", "Department")
            {
                KeyNames = new TableFields("departmentCode:DepartmentCode"),
                AutoSelectionAttributes = true
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(Department).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "departmentCode:DepartmentCode"),
                TableFields = new TableFields(
                    "departmentCode:DepartmentCode",
                    "description:Description",
                    "address:AddressCode",
                    "serviceWarehouse:WarehouseCode"
                )
            };

            return queryJobTemplate;
        }

        /// <summary>
        /// Units of measure from UOM_v2. UOMType is stored as UnitPhysicalQuantity, next to the
        /// rounding factor.
        /// </summary>
        DownSyncJobTemplate CreateUnitJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("UOM_v2", "Unit")
            {
                KeyNames = new TableFields("UOMCode:UnitCode"),
                AutoSelectionAttributes = true
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(Unit).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "UOMCode:UnitCode"),
                TableFields = new TableFields(
                    "UOMCode:UnitCode",
                    "description:Description",
                    "UOMType:UnitPhysicalQuantity",
                    "roundingFactor:RoundingFactor"
                )
            };

            return queryJobTemplate;
        }

        /// <summary>
        /// Reasons with a reason type and effective and expiry date-times.
        /// </summary>
        DownSyncJobTemplate CreateReasonJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("Reason_v2", "Reason")
            {
                KeyNames = new TableFields("reasonCode:ReasonCode"),
                AutoSelectionAttributes = true
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(Reason).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "reasonCode:ReasonCode"),
                TableFields = new TableFields(
                    "reasonCode:ReasonCode",
                    "description:Description",
                    "reasonType:ReasonType",
                    "effectiveDate:EffectiveDate:<DateTime>",
                    "expiryDate:ExpiryDate:<DateTime>"
                )
            };
            return queryJobTemplate;
        }

        /// <summary>
        /// Service cars with their warehouse. GenerateDependentObjectsCallback lets ServiceCar
        /// produce further objects from each car, and automatic selection attributes are off.
        /// </summary>
        DownSyncJobTemplate CreateServiceCarJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("ServiceCar_V2", "ServiceCar")
            {
                KeyNames = new TableFields("serviceCarCode:ServiceCarCode"),
                AutoSelectionAttributes = false,
                GenerateDependentObjectsCallback = ServiceCar.GenerateDependentObjects,
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(ServiceCar).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "serviceCarCode:ServiceCarCode"),
                TableFields = new TableFields(
                    "serviceCarCode:ServiceCarCode",
                    "description:Description",
                    "warehouseCode:WarehouseCode",
                    "inventoryManagementForBenchStock:HasInventoryManagementForBenchStock:<YesNo>"
                ),
                AfterParseCallback = () =>
                {
                    // These three cleanup calls run in this order after every service car parse.
                    // The warehouse item job, the service inventory order job and its material
                    // line sub-job each run the matching call after their own parses.
                    WarehouseItem.DeleteNonCarWarehouseRecords(CommonAppCore.DataConnection);
                    ServiceInventoryOrder.DeleteNonCarWarehouseRecords(CommonAppCore.DataConnection);
                    OrderedMaterialServiceCar.DeleteNonCarWarehouseRecords(CommonAppCore.DataConnection);
                }
            };

            return queryJobTemplate;
        }

        /// <summary>
        /// Service areas with their department and warehouse codes. serviceCenterCode is stored as
        /// ServiceDepartmentCode.
        /// </summary>
        DownSyncJobTemplate CreateServiceAreaJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("ServiceArea_V2", "ServiceArea")
            {
                KeyNames = new TableFields("serviceAreaCode:ServiceAreaCode"),
                AutoSelectionAttributes = true
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(ServiceArea).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "serviceAreaCode:ServiceAreaCode"),
                TableFields = new TableFields(
                    "serviceAreaCode:ServiceAreaCode",
                    "description:Description",
                    "serviceCenterCode:ServiceDepartmentCode",
                    "associatedWarehouseCode:WarehouseCode"
                )
            };

            return queryJobTemplate;
        }

        /// <summary>
        /// Customized visit report templates. Each record's content is written to the templates
        /// folder, and only template metadata is kept in the table.
        /// </summary>
        DownSyncJobTemplate CreateVisitReportTemplateJobTemplate()
        {
            // The key names are template name and effective date, read as a date-time. The job is
            // supported only when the backend reports CustomizedHtmlVisitReports.
            var queryJobTemplate = new DownSyncJobTemplate("MFS_VisitReportTemplate",
                "VisitReportTemplate:DocumentTemplate")
            {
                KeyNames = new TableFields("VisitReportTemplate:TemplateName", "EffectiveDate:StartDate:<DateTime>"),
                AutoSelectionAttributes = false,
                BeforeDataRequestCallback = (s, isInitialLoad) =>
                {
                    // On the initial load, all stored visit report templates are deleted first, so
                    // files from older versions do not remain.
                    if (isInitialLoad)
                    {
                         // DeleteDirectory receives the templates path and VisitReport, the same
                         // text the parse template writes into TemplateType.
                         FileSystem.Current.DeleteDirectory(FileSystem.Current.TemplatesPath, "VisitReport");
                    }

                    return s;
                },
                IsFunctionalitySupportedByBackend = BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "CustomizedHtmlVisitReports")
            };

            // The table key starts with the literal TemplateType VisitReport, followed by template
            // name and start date. The update callbacks rely on that order when they read List[0],
            // List[1] and List[2]. TemplateContent carries the {CustomHandler} marker, and
            // AfterUpdateCallback is where this class reads its value.
            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(DocumentTemplate).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "VisitReportTemplate:TemplateType:<LiteralString|VisitReport>", "VisitReportTemplate:TemplateName", "EffectiveDate:StartDate:<DateTime>"),
                TableFields = new TableFields("VisitReportTemplate:TemplateType:<LiteralString|VisitReport>",
                    "VisitReportTemplate:TemplateName",
                    "Description:TemplateDescription", "EffectiveDate:StartDate:<DateTime>",
                    "Active:IsActive:<YesNo>",
                    "SoldToBusinessPartner:Filter1",
                    "ServiceDepartment:Filter2",
                    "VisitReportTemplateFilename:TemplateFilename",
                    "VisitReportTemplateFile:TemplateContent:{CustomHandler}"),
                BeforeUpdateCallback = (primaryChildKeys, tableFields) =>
                {
                    // Type and name are turned into text with ToString, so they accept any key
                    // value type. Only the start date needs a specific type.
                    string templateType = primaryChildKeys.List[0].Value.ToString();
                    string templateName = primaryChildKeys.List[1].Value.ToString();
                    // The start date key is read as a long. This cast fails if the parser stores
                    // that key in another type.
                    long startDate = (long)primaryChildKeys.List[2].Value;
                    // The old template file is removed before the row changes. AfterUpdateCallback
                    // writes the new one.
                    DocumentTemplate.RemoveTemplateFromFileSystem(CommonAppCore.DataConnection, templateType, templateName, startDate);
                },
                AfterUpdateCallback = (primaryChildKeys, tableFields) => 
                {
                    // The keys are read the same way as in BeforeUpdateCallback, so both callbacks
                    // refer to the same stored template.
                    string templateType = primaryChildKeys.List[0].Value.ToString();
                    string templateName = primaryChildKeys.List[1].Value.ToString();
                    long startDate = (long)primaryChildKeys.List[2].Value;

                    // Both fields are looked up by SQL name, TemplateFilename and TemplateContent,
                    // as declared in the spec above.
                    var templateFilenameField = tableFields.List.FirstOrDefault(x => x.SqlName == "TemplateFilename");
                    var templateContentField = tableFields.List.FirstOrDefault(x => x.SqlName == "TemplateContent");
                    // No file is written when the content is null or the filename column is
                    // missing.
                    if (templateContentField.Value != null && templateFilenameField != null)
                    {
                        string content = templateContentField.Value.ToString();
                        // The extension comes from the filename field. The comparison below is an
                        // exact, case-sensitive match with "rtf".
                        string extension = FileSystem.Current.GetFileExtension((string)templateFilenameField.Value);

                        // RTF templates are not saved to the file system and get no registered
                        // GUID.
                        if (extension == "rtf") return;

                        // The GUID is registered for type, name and start date. Its nullable
                        // result decides whether a file is written.
                        var templateGuid = DocumentTemplate.RegisterGuid(CommonAppCore.DataConnection, templateType, templateName, startDate);

                        // The file is saved only if a GUID was registered. The GUID goes into the
                        // saved file name with the template name.
                        if (templateGuid != null)
                        {
                            DocumentTemplate.SaveTemplateOnFileSystem(templateName, templateGuid.Value, content, extension);
                        }
                    }
                }
            };

            return queryJobTemplate;
        }

        /// <summary>
        /// Coverage types keyed by code, with a description.
        /// </summary>
        DownSyncJobTemplate CreateCoverageTypeTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("CoverageType_V2", nameof(CoverageType))
            {
                KeyNames = new TableFields("coverageType:CoverageTypeCode"),
                AutoSelectionAttributes = true
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(CoverageType).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "coverageType:CoverageTypeCode"),
                TableFields = new TableFields(
                    "coverageType:CoverageTypeCode",
                    "description:Description"
                )
            };
            return queryJobTemplate;
        }

        /// <summary>
        /// Reference activities keyed by template code. timeDuration is read as a TimeSpan, and the
        /// effective and expiry times as date-times.
        /// </summary>
        DownSyncJobTemplate CreateReferenceActivityTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("ServiceActivityTemplate_V2", "ReferenceActivity")
            {
                KeyNames = new TableFields("serviceActivityTemplateCode:ReferenceActivityCode"),
                AutoSelectionAttributes = true
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(ReferenceActivity).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "serviceActivityTemplateCode:ReferenceActivityCode"),
                TableFields = new TableFields(
                    "serviceActivityTemplateCode:ReferenceActivityCode",
                    "description:Description",
                    "problemCode:ProblemCode",
                    "solutionCode:SolutionCode",
                    "timeDuration:Duration:<TimeSpan>",
                    "effectiveTime:EffectiveTime:<DateTime>",
                    "expiryTime:ExpiryTime:<DateTime>"
                )
            };
            return queryJobTemplate;
        }

        /// <summary>
        /// On-hand and on-order quantities per warehouse and item, all ReadOnly, supported only
        /// when the backend reports WarehouseItemInventory. Unlike the service inventory order job,
        /// it does not set InitialDownSync and runs no cleanup after parsing.
        /// </summary>
        DownSyncJobTemplate CreateWarehouseItemInventoryJobTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("MFS_ItemInventoryByWarehouse", "ItemInventoryByWarehouse:WarehouseItemInventory")
            {
                JobDataType = JobDataType.TransactionalData,
                KeepObjectInCache = true,
                KeyNames = new TableFields("WarehouseCode", "ItemCode"),
                AutoSelectionAttributes = false,
                IsFunctionalitySupportedByBackend = BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "WarehouseItemInventory")
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(WarehouseItemInventory).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "WarehouseCode", "ItemCode"),
                TableFields = new TableFields(
                    "Pk:(PrimaryKey)",
                    "WarehouseCode",
                    "ItemCode",
                    "OnOrderQuantity:OnOrderQuantityValue:[Value]:{ReadOnly}",
                    "OnOrderQuantity:OnOrderQuantityUnitCode:[UOM]:{ReadOnly}",
                    "OnOrderQuantity:OnOrderQuantityDisplayFormat:[DisplayFormat]:{ReadOnly}",
                    "OnHandQuantity:OnHandQuantityValue:[Value]:{ReadOnly}",
                    "OnHandQuantity:OnHandQuantityUnitCode:[UOM]:{ReadOnly}",
                    "OnHandQuantity:OnHandQuantityDisplayFormat:[DisplayFormat]:{ReadOnly}")
            };
            return queryJobTemplate;
        }

        DownSyncJobTemplate CreateContactTemplate()
        {
            // The "DisplayAllContactPhoneNumbers" feature chooses a different BDE and a field set
            // with several phone numbers. Both variants fill the same Contact table keyed by
            // contact code.
            if(BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "DisplayAllContactPhoneNumbers"))
            {
                // This variant's XML names start with a capital letter, such as ContactCode and
                // FullName, while Contact_v3 below uses lowercase names.
                var queryJobTemplateMultiPhoneNumber = new DownSyncJobTemplate("MFS_Contact", nameof(Contact))
                {
                    KeyNames = new TableFields("ContactCode:ContactCode"),
                    AutoSelectionAttributes = true
                };

                queryJobTemplateMultiPhoneNumber.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplateMultiPhoneNumber.BdeName)
                {
                    TableName = typeof(Contact).Name,
                    PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "ContactCode:ContactCode"),
                    TableFields = new TableFields(
                        "ContactCode:ContactCode",
                        "FullName:FullName",
                        "TitleDescription:Title",
                        "OfficePhone:OfficePhone",
                        "MobilePhone:MobilePhone",
                        "HomePhone:HomePhone",
                        "PrimaryPhone:PrimaryPhone",
                        "DoNotCall:DoNotCall:<YesNo>",
                        "Email:Email"
                    )
                };
                // Because of this return, the Contact_v3 template below is only built when the
                // feature is missing.
                return queryJobTemplateMultiPhoneNumber;
            }
            // The fallback stores a single telephone column instead of the office, mobile, home
            // and primary phone columns.
            var queryJobTemplate = new DownSyncJobTemplate("Contact_v3", nameof(Contact))
            {
                KeyNames = new TableFields("contactCode:ContactCode"),
                AutoSelectionAttributes = true
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(Contact).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "contactCode:ContactCode"),
                TableFields = new TableFields(
                    "contactCode:ContactCode",
                    "fullName:FullName",
                    "titleDescription:Title",
                    "telephone:Telephone",
                    "emailAddress:Email"
                )
            };
            return queryJobTemplate;
        }

        /// <summary>
        /// Service contracts. The job type maps ServiceContract to Contract, keyed by contract
        /// code.
        /// </summary>
        DownSyncJobTemplate CreateContractTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("ServiceContract_V3", "ServiceContract:Contract")
            {
                KeyNames = new TableFields("serviceContractCode:ContractCode"),
                AutoSelectionAttributes = true
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(Contract).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "serviceContractCode:ContractCode"),
                TableFields = new TableFields(
                    "serviceContractCode:ContractCode",
                    "description:Description"
                )
            };

            return queryJobTemplate;
        }

        /// <summary>
        /// Generic warranties stored under WarrantyCode, with a description.
        /// </summary>
        DownSyncJobTemplate CreateGenericWarrantyTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("ServiceGenericWarranty", "ServiceGenericWarranty:GenericWarranty")
            {
                KeyNames = new TableFields("genericWarranty:WarrantyCode"),
                AutoSelectionAttributes = true
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(GenericWarranty).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "genericWarranty:WarrantyCode"),
                TableFields = new TableFields(
                    "genericWarranty:WarrantyCode",
                    "description:Description"
                )
            };

            return queryJobTemplate;
        }

        /// <summary>
        /// Serialized item warranty templates, also keyed by a WarrantyCode column, but in their
        /// own SerializedItemWarranty table.
        /// </summary>
        DownSyncJobTemplate CreateSerializedItemWarrantyTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("ServiceWarrantyTemplate", "ServiceWarrantyTemplate:SerializedItemWarranty")
            {
                KeyNames = new TableFields("warrantyTemplate:WarrantyCode"),
                AutoSelectionAttributes = true
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(SerializedItemWarranty).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "warrantyTemplate:WarrantyCode"),
                TableFields = new TableFields(
                    "warrantyTemplate:WarrantyCode",
                    "description:Description"
                )
            };

            return queryJobTemplate;
        }

        /// <summary>
        /// The only template in this class that sets SyncDirection, here to Direction.Up. The key
        /// names and the table key are employee and registration date, read as a date-time.
        /// </summary>
        DownSyncJobTemplate CreateEmployeeGpsDataTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("EmployeeGpsData", nameof(EmployeeGpsData))
            {
                KeyNames = new TableFields("employee:Employee", "registrationDate:RegistrationDate:<DateTime>"),
                AutoSelectionAttributes = false,
                SyncDirection = Direction.Up
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
                TableName = typeof(EmployeeGpsData).Name,
                PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "employee:Employee", "registrationDate:RegistrationDate:<DateTime>"),
                TableFields = new TableFields(
                    "Pk:(PrimaryKey)",
                    "employee:Employee",
                    "registrationDate:RegistrationDate",
                    "gpsLatitude:Latitude",
                    "gpsLongitude:Longitude"
                )
            };

            return queryJobTemplate;
        }

        /// <summary>
        /// Carriers from the Carrier_SSA BDE, keyed by carrier code. AutoSelectionAttributes is not
        /// set.
        /// </summary>
        DownSyncJobTemplate CreateCarrierTemplate()
        {
            var queryJobTemplate = new DownSyncJobTemplate("Carrier_SSA", "Carrier")
            {
                KeyNames = new TableFields("carrierCode:CarrierCode")
            };

            queryJobTemplate.XmlParseJobTemplate = new XmlParseJobTemplate(queryJobTemplate.BdeName)
            {
             TableName = typeof(Carrier).Name,
             PrimaryKeys = new TableFields(Field.KeyType.LogicalKey, "carrierCode:CarrierCode"),
             TableFields = new TableFields(
                    "carrierCode:CarrierCode",
                    "carrierDescription:Description"
                 )
            };

            return queryJobTemplate;
        }
    }
}
