using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common.Entities;
using static Dorveren.MobileX.Common.Sync.DownSyncJob;
using static Dorveren.MobileX.Common.Sync.XmlParseJobTemplate;

namespace Dorveren.MobileX.Common.Sync
{
    /// <summary>
    /// Template (blueprint) for construction of a DownSyncJob
    /// </summary>
    public class DownSyncJobTemplate
    {
        /// <summary>
        /// Hidden constructor setting the default values
        /// </summary>
        DownSyncJobTemplate()
        {
            // Auto selection is off by default, so the attribute list from
            // GetAutoSelectionAttributes is only used when a caller turns this on.
            AutoSelectionAttributes = false;
            // A factor of 1 means the commit point is the full max batch write size, with no early
            // commit.
            SyncCommitTreshold = 1;
            // Together with the max below, the record count for a commit is kept within 1000 to
            // 10000 unless a caller overrides these values.
            MinSyncCommitTreshold = 1000;
            MaxSyncCommitTreshold = 10000;
            // Templates support both directions unless narrowed after construction.
            SyncDirection = Direction.UpDown;
            IsFunctionalitySupportedByBackend = true;
            // All three down sync phases (initial, latest changes, dependent) are enabled by
            // default and can be switched off one at a time.
            InitialDownSync = true;
            LatestChangesDownSync = true;
            DependentDownSync = true;
        }

        /// <summary>
        /// Make a template to drive a 'down sync' job.
        /// This template can then be used to create multiple batches of 'down sync' jobs
        /// This is an alternative way of creating a job directly with one of the DownSyncJob constructors, but is advised if it's expected that the job needs to 
        /// be created more than once ...
        /// </summary>
        /// <param name="bdeName">The name of the BDE that the template describes</param>
        /// <param name="jobTypes">Job types that are supported</param>
        public DownSyncJobTemplate(string bdeName, params string[] jobTypes): this()
        {
            // Each job type is wrapped as a field with no key role. Duplicate names are kept as
            // given.
            JobTypes = new List<Field>();
            foreach (var type in jobTypes)
            {
                JobTypes.Add(new Field(type, Field.KeyType.None));
            }
            // The job is named after the first job type. With no job types passed, JobTypes is
            // empty and this indexer throws, so at least one type is required.
            JobName = JobTypes[0].SqlName;
            BdeName = bdeName;
            JobDataType = JobDataType.MasterData;
            KeepObjectInCache = false;
            // The iterator fetches rows in blocks of 10000 by default. Set this to null to ignore
            // the fetch size.
            IteratorFetchSize = 10000;
        }

        /// <summary>
        /// Set only in the constructor from the first job type. It cannot be changed afterwards.
        /// </summary>
        public string JobName { get; private set; }

        /// <summary>
        /// ERP BDE name
        /// </summary>
        public string BdeName { get; set; }

        /// <summary>
        /// This represents an optional BDE model
        /// </summary>
        public object BdeModel { get; set; }

        /// <summary>
        /// Filter element
        /// </summary>
        public string FilterElement { get; set; }

        /// <summary>
        /// filter
        /// </summary>
        public string FilterValue { get; set; }

        /// <summary>
        /// Defines the type (category) of the job. This information is used in the post down sync data processing.
        /// </summary>
        public JobDataType JobDataType { get; set; }

        /// <summary>
        /// Indicates whether the object will be cached after the first time but not discarded after the job is done.
        /// It's useful for the objects that are referenced many times by the synchronization process
        /// </summary>
        public bool KeepObjectInCache { get; set; }

        /// <summary>
        /// Dataarea element
        /// </summary>
        [Obsolete()]
        public string DataArea { get; set; }

        /// <summary>
        /// A callback method for the filter parameters
        /// </summary>
        public Func<DownSyncJob, int, int, string> FilterParametersCallback { get; set; }

        /// <summary>
        /// Set this to true if the FilterParametersCallback method returns the where clause
        /// </summary>
        public bool FilterParametersCallbackContainsWhereClause { get; set; }

        /// <summary>
        /// A callback method for the filter expression
        /// </summary>
        public Func<FilterExpression> FilterExpressionCallback { get; set; }

        /// <summary>
        /// A callback method modifying the key list query depending on the key list content
        /// </summary>
        public Func<List<SyncObject>, List<SyncObject>> FilterKeyListCallback { get; set; }

        /// <summary>
        /// A callback method generating the key list query for a key that affects the filter via FilterValue property
        /// </summary>
        public Func<string, string[]> FilterCreateKeyListCallback { get; set; }

        /// <summary>
        /// A callback returning if the generate response can be ommited
        /// </summary>
        public Func<SyncObject, bool> UseKeyGeneratedResponseCallBack { get; set; }

        /// <summary>
        /// Generate dependant objects callback - this is the callback that is being raised right after the initial down sync is finished. You can use this event to generate all 
        /// </summary>
        /// <example>
        /// GenerateDependentObjectsCallback = (data) =>
        /// {
        ///     SynchronizationDict dependentObjects = new SynchronizationDict();
        ///     IList<Attribute> attributes = new List<Attribute>(2);
        ///     attributes.Add(new Attribute() { Name = "slitemw_ext.wh", Value = data[LOCATION_ID] });
        ///     attributes.Add(new Attribute() { Name = "slitemw_ext.item", Value = data[ITEM_ID] });
        ///     Element eSLItemW = new Element() { Name = "SLItemW", Attributes = attributes };
        ///     Element eSLItem = new Element() { Name = "SLItems" };
        ///     eSLItem.ParentElement = eSLItemW;
        /// 
        ///     IList<Attribute> attributes1 = new List<Attribute>(1);
        ///     attributes1.Add(new Attribute() { Name = "name", Value = "where" });
        ///     IList<Element> children = new List<Element>(1);
        ///     children.Add(new Element() { Name = "key", Value = data[ITEM_ID] });
        ///     eSLItem.Children = children;
        ///     eSLItem.Attributes = attributes1;
        ///     eSLItemW.Children = new List<Element>(1) { eSLItem };
        ///     DownSyncJob job = new DownSyncJob("DependantBDE", MOT_SLItems, eSLItemW, true);
        ///     job.EntityPage = MOT_ItemWhseLoc;
        ///     dependentObjects.AddDownSyncJob(job);
        ///     LOGGER.Debug("ItemWhseLocPlugin: Generate dependant objects - " + dependentObjects.ToString());
        ///     return dependentObjects;
        /// }
        /// </example>
        public Func<List<string[]>, SynchronizationDict> GenerateDependentObjectsCallback { get; set; }

        /// <summary>
        /// This callback is being called when the fixed planning period switches to another one
        /// </summary>
        public Func<Period> GetPeriodCallback { get; set; }

        /// <summary>
        /// This callback will handle the change between planning periods
        /// </summary>
        public Func<DownSyncJobTemplate, Period, List<SyncObject>> HandlePeriodChangeCallback { get; set; }

        /// <summary>
        /// Job type list (or fields)
        /// The type (-s) of which this jobs makes sense
        /// </summary>
        public List<Field> JobTypes { get; set; }

        /// <summary>
        /// key fields
        /// </summary>
        public TableFields KeyNames { get; set; }

        /// <summary>
        /// Parsing (XML) template
        /// </summary>
        public XmlParseJobTemplate XmlParseJobTemplate { get; set; }

        /// <summary>
        /// Job direction
        /// This indicates whether sync up, or sync down or both functionalities are being supported
        /// </summary>
        public Direction SyncDirection { get; set; }

        /// <summary>
        /// Describes whether the selection by all the attributes has to be generated (like where=*)
        /// </summary>
        public bool AutoSelectionAttributes { get; set; }

        /// <summary>
        /// Collection of attributes for the selection
        /// </summary>
        public string[] SelectionAttributes { get; set; }

        /// <summary>
        /// Fetch row size. How many rows should be in one fetchblock when the iterator is being used.
        /// Null indicate that this should be ignored
        /// </summary>
        public int? IteratorFetchSize { get; set; }

        /// <summary>
        /// Commit treshold
        /// A number between 0 and 1 that is being multiplied with the max batch write size 
        /// to indicate whether the sync max write size is being exceeded to perform commit
        /// </summary>
        public double SyncCommitTreshold { get; set; }

        /// <summary>
        /// Minimum commit treshold for the number of records
        /// </summary>
        public int MinSyncCommitTreshold { get; set; }

        /// <summary>
        /// Max commit treshold for the number of records
        /// </summary>
        public int MaxSyncCommitTreshold { get; set; }
        /// <summary>
        /// Built lazily on first request and then reused. Changes to BdeName or to the parse
        /// template's fields after that are not reflected.
        /// </summary>
        private string[] _autoSelectionAttributes;

        /// <summary>
        /// This job is made to invoke the callback method to support some aspects
        /// </summary>
        public bool IsFunctionalitySupportedByBackend { get; set; }

        /// <summary>
        /// Callback to be invoked right after the new SyncJobResult object is created when a request is about to be performed
        /// </summary>
        public Func<SyncJobResult, bool, SyncJobResult> BeforeDataRequestCallback { get; set; }

        /// <summary>
        /// Assign a query to this callback if there should be a criteria (other than all records) to process during the down sync
        /// </summary>
        /// <example>
        /// GetMasterDataSelectionCallback = (conn, downSyncAction) =>
        /// {
        ///     IList<TableJoin> joins = new List<TableJoin>();
        ///     joins.Add(new TableJoin(TableJoin.JoinTypes.InnerJoin, new TableAlias("ChartOfAccount", "ChartOfAccountAlias"), "ChartOfAccountAlias.ChartOfAccountID", TableJoin.OperatorTypes.Equal, "ChartOfAccount.ChartOfAccountId"));
        ///     ParameterizedString query = conn.NewParamStatement("select " +
        ///     "\"ChartOfAccount\".\"CONAME\"," +
        ///     "\"ChartOfAccount\".\"COSIZESA\"," +
        ///     "\"ChartOfAccount\".\"ChartOfAccountID\" from \"ChartOfAccount\"", joins)["ChartOfAccountAlias.Language is not Null or ChartOfAccountAlias.Language='E'".X()];
        /// return new List<SyncObject> { new SyncObject() { Query = query } };
        /// };
        /// </example>
        public Func<IDataConnection, DownSyncAction, List<SyncObject>> GetMasterDataSelectionCallback { get; set; }

        /// <summary>
        /// Default payload for the 'where'. The Master Data Selection Query will be applied both on JobQueueTable and DownSync{STAGINGTABLE} (if they exist).
        /// </summary>
        /// <remarks>
        /// The query will not be persistent, meaning that it will not write down to the database the 'Master Data Selection Query' if the JobQueueTable is overwritten
        /// </remarks>
        public bool ApplyMasterDataSelectionToDownSyncQueueToo { get; set; }

        /// <summary>
        /// Indicates whether we will sync initial Job queue or not
        /// </summary>
        public bool InitialDownSync { get; set; }

        /// <summary>
        /// Indicates whether we will sync Job queue latest changes or not.
        /// </summary>
        public bool LatestChangesDownSync { get; set; }

        /// <summary>
        /// Indicates whether we will sync the dependant objects or not.
        /// </summary>
        public bool DependentDownSync { get; set; }

        /// <summary>
        /// Get xml selection for MBO
        /// </summary>
        public string[] GetAutoSelectionAttributes()
        {
            // The list is composed only once. An empty array counts as already composed, so only
            // null triggers a rebuild.
            if (_autoSelectionAttributes == null)
            {
                ComposeAutoSelectionAttributes();
            }

            return _autoSelectionAttributes;
        }

        /// <summary>
        /// The fieldNumber counts only key fields that have a non-empty XmlName. Fields without one
        /// are skipped and do not move the index. For example, with keys [A, "", B], index 1
        /// returns B. An out-of-range index returns an empty string. KeyNames must be set before
        /// calling.
        /// </summary>
        public string GetKeyName(int fieldNumber)
        {
            string keyComb = "";
            int i = 0;
            // KeyNames is not checked for null here.
            foreach (var f in KeyNames.List)
            {
                if (!string.IsNullOrEmpty(f.XmlName))
                {
                    if (fieldNumber == i)
                    {
                        keyComb = f.XmlName;
                        break;
                    }

                    i++;
                }
            }

            return keyComb;
        }

        /// <summary>
        /// XmlParseJobTemplate must be assigned before this runs, or the field list cannot be read.
        /// </summary>
        private void ComposeAutoSelectionAttributes()
        {
            List<string> list = new List<string>();
            foreach (var field in XmlParseJobTemplate.TableFields.List)
            {
                // Literal string fields hold fixed values and are not backend attributes, so they
                // are left out of the selection.
                if (field.SpecialFieldType != Field.SpecialValueType.LiteralString)
                {
                    // Each entry has the form "{BdeName}.{XmlName}", optionally followed by a type
                    // suffix. For example, BDE "Item" and field "code" give "Item.code".
                    var item = string.Format("{0}.{1}", BdeName, field.XmlName);
                    // The enum's default value adds no suffix, so fields that do not specify a
                    // type stay as two-part names.
                    if (field.XmlFieldType != default(Field.XmlValueType))
                    {
                        // An Unknown type falls back to the field's UnknownFieldType text, so a
                        // type the enum cannot name can still be passed to the backend.
                        if (field.XmlFieldType == Field.XmlValueType.Unknown)
                            item += "." + field.UnknownFieldType;
                        else
                            item += "." + field.XmlFieldType.ToString();
                    }

                    list.Add(item);
                }
            }

            _autoSelectionAttributes = list.ToArray();
        }
    }
}
