/*
 * Describes how one level of down-synced XML maps onto a table: element name, table name, key and
 * field sets, commit threshold settings and callbacks run around parsing and updates. Templates
 * form a tree. Assigning SubJobs or calling AddToSubJobsList sets each child's ParentTemplate and
 * recomputes AllPrimaryKeys from the root down. Static helpers look templates up by name in
 * CommonAppCore.TableTemplateDictionary and follow parent links to the root. AllPrimaryKeys is
 * computed when a template is attached, so PrimaryKeys must be set before attaching.
 */
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using System;
using System.Collections.Generic;

namespace Dorveren.MobileX.Common.Sync
{
    public class XmlParseJobTemplate
    {

        string _xmlElementName;

        /// <summary>
        /// Defaults for GetEffectiveCommitTreshold: a fraction of 0.1 of the record count, with
        /// 1000 and 20000 as the bounds passed alongside it.
        /// </summary>
        public XmlParseJobTemplate()
        {
            MustHandleDeletedRecords = true;
            ParseCommitTreshold = 0.1;
            MinParseCommitTreshold = 1000;
            MaxParseCommitTreshold = 20000;
        }

        public XmlParseJobTemplate(string bdeName) : this()
        {
            XmlElementName = bdeName;
        }

        public string XmlElementName
        {
            get
            {
                // Falls back to TableName when no element name was given or it is whitespace, so
                // the element and table names can share one value.
                if (string.IsNullOrWhiteSpace(_xmlElementName)) { return TableName; }
                return _xmlElementName;
            }
            set { _xmlElementName = value; }
        }


        public string TableName { get; set; }

        /// <summary>
        /// A template with no parent is treated as the top of a hierarchy.
        /// </summary>
        public bool IsRootTable { get { return ParentTemplate == null; } }

        public bool DiscardThisLevel { get; set; }

        public bool CanHandleIdenticalRecords { get; set; }

        public bool IsDummyTable { get; set; }

        public TableFields PrimaryKeys { get; set; }

        TableFields _allPrimaryKeys;

        public TableFields AllPrimaryKeys
        {
            get
            {
                if (_allPrimaryKeys == null)
                {
                    // Root templates, and any template never attached to a parent, use their own
                    // PrimaryKeys as the full key set.
                    return PrimaryKeys;
                }
                return _allPrimaryKeys;
            }
            set
            {
                _allPrimaryKeys = value;
            }
        }

        public TableFields TableFields { get; set; }

        public double ParseCommitTreshold { get; set; }

        public int MinParseCommitTreshold { get; set; }

        public int MaxParseCommitTreshold { get; set; }
        public string ObjectKeyColumn { get; set; }

        public bool MustHandleDeletedRecords { get; set; }

        /// <summary>
        /// List downSyncCaches, rootRecord, XmlElementName
        /// </summary>
        public Action<List<DownSyncCache>, bool, string> BeforeParseCallback { get; set; }

        public Action<TableFields, TableFields> BeforeUpdateCallback { get; set; }

        public Action<TableFields, TableFields> AfterUpdateCallback { get; set; }

        public Action AfterParseCallback { get; set; }

        public Action<UpSyncQueue> TryCustomReplaceAutoLogicKeysCallback { get; set; }

        public Action<string, List<AutoLogicalKeyTranslation>, TranslateAutologicalKeyWorker> TranslateAutologicalKeysForObjectCallback { get; set; }

        public List<DocumentTypeTemplate> DocumentTypeTemplates { get; set; }


        List<XmlParseJobTemplate> _subJobs;
        public List<XmlParseJobTemplate> SubJobs
        {
            get { return _subJobs; }
            set
            {
                // Each incoming child is linked to this template before the list is stored. Null
                // clears the list without touching the old children. The list is kept by
                // reference, so items added to it directly later are not linked.
                if (value != null)
                {
                    foreach (var subjob in value)
                    {
                        subjob.SetParentTemplate(this);
                    }
                }
                _subJobs = value;
            }
        }

        public void AddToSubJobsList(XmlParseJobTemplate subJob)
        {
            // Does nothing until SubJobs has been given a list.
            if (_subJobs != null && subJob != null)
            {
                subJob.SetParentTemplate(this);
                _subJobs.Add(subJob);
            }
        }

        public XmlParseJobTemplate ParentTemplate { get; set; }

        /// <summary>
        /// Set the parent template for the current template
        /// Also recurses into subjobs to set the correct parent value for all subjob templates
        /// </summary>
        /// <param name="parentTemplate"></param>
        void SetParentTemplate(XmlParseJobTemplate parentTemplate)
        {

            this.ParentTemplate = parentTemplate;

            // set up allprimarykeys, so it can be accessed in future uses
            if (ParentTemplate != null && PrimaryKeys != null)
            {
                // Keys are prepended one level at a time. With root [A], child [B] and grandchild
                // [C], the loop starts at the grandchild with [C], then gives [B,C] and finally
                // [A,B,C].
                var fields = new TableFields();
                var template = this;
                while (template != null)
                {
                    fields.List.InsertRange(0, template.PrimaryKeys.List);
                    template = template.ParentTemplate;
                };
                AllPrimaryKeys = fields;
            }

            // Re-parents the children so their combined keys reflect this template's new ancestry.
            if (_subJobs != null)
            {
                foreach (var subjob in _subJobs)
                {
                    subjob.SetParentTemplate(this);
                }
            }
        }

        /// <summary>
        /// The different sizes to use to resize the original image
        /// </summary>
        public List<SizeInt> ImageSizes { get; set; }

        /// <summary>
        /// enum to indicate whether in HandlerTemplate must contain a certain downsync action or signal only errors etc
        /// </summary>
        public Sync.DownSyncAction DownSyncAction { get; set; }

        /// <summary>
        /// gets the top level template for a downsync
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static XmlParseJobTemplate GetRootTemplate<T>() where T : Entity
        {
            XmlParseJobTemplate jobTemplate;
            XmlParseJobTemplate rootJobTemplate = null;
            // Looks the template up by the entity's class name. If no template is registered, null
            // is returned.
            if (Lib.CommonAppCore.TableTemplateDictionary.TryGetValue(typeof(T).Name, out jobTemplate))
            {
                rootJobTemplate = GetRootTemplate(ref jobTemplate);
            }

            return rootJobTemplate;
        }

        /// <summary>
        /// gets the highest template in the hierarchy
        /// </summary>
        /// <param name="jobTemplate"></param>
        /// <returns></returns>
        public static XmlParseJobTemplate GetRootTemplate(ref XmlParseJobTemplate jobTemplate)
        {
            // Because jobTemplate is passed by ref, the caller's variable also ends up pointing at
            // the root.
            while (jobTemplate.ParentTemplate != null) { jobTemplate = jobTemplate.ParentTemplate; }
            return jobTemplate;
        }

        public static XmlParseJobTemplate GetTemplateForTable(string tableName)
        {
            XmlParseJobTemplate retVal;
            // On a miss, TryGetValue leaves retVal null, so callers must handle a null result.
            Lib.CommonAppCore.TableTemplateDictionary.TryGetValue(tableName, out retVal);
            return retVal;
        }

        public int GetEffectiveCommitTreshold(int recordCount)
        {
            // Passes the record count to CalculateEffectiveValue together with the fraction and
            // the two bounds, and returns its result as the commit size.
            return ValueConversions.CalculateEffectiveValue(ParseCommitTreshold, MinParseCommitTreshold, MaxParseCommitTreshold, recordCount);
        }
    }
}
