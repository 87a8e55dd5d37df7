/*
 * Describes one down-sync job built from a DownSyncJobTemplate and an optional list of filter key
 * records. From these it derives the record count, fetch size, commit threshold and the BDE
 * filter. Setting or adding keys recounts RecordCount. The filter lives in _filterExpression,
 * which PrepairFilterExpression fills from the template's filter element or from the key records
 * within a length budget, and which PrepairInitialLoadFilterExpression fills from a
 * FilterExpression tree. Both getters return that field, so the builder that ran last decides the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.LN.WebClient.Bde;

namespace Dorveren.MobileX.Common.Sync {
  public class DownSyncJob {
    /// <summary>
    /// Shared by both builders. GetFilterExpression builds it only when it is null, so a tree from
    /// PrepairInitialLoadFilterExpression is returned unchanged.
    /// </summary>
    BDEExpression _filterExpression;
    string _filterExpressionString;
    List<FilterKeysList> _FilterKeys;

    public DownSyncJob() { }

    /// <summary>
    /// The count given here is replaced as soon as filter keys are set or added.
    /// </summary>
    public DownSyncJob(DownSyncJobTemplate downSyncJobTemplate, int recordCount = 0) : this() {
      RecordCount = recordCount;
      Template = downSyncJobTemplate;
    }

    /// <summary>
    /// Chains through the template constructor, so RecordCount is first 0. The FilterKeys setter
    /// then makes it the number of key records, or 0 for a null list.
    /// </summary>
    public DownSyncJob(DownSyncJobTemplate downSyncJobTemplate, List<FilterKeysList> filterKeys) : this(downSyncJobTemplate) {
      FilterKeys = filterKeys;
    }

    public string JobName {
      get {
        if (Template != null) {
          return Template.JobName;
        }
        return "";
      }
    }

    public List<FilterKeysList> FilterKeys {
      get {
        return _FilterKeys;
      }
      private set {
        _FilterKeys = value;
        RefreshRecordCount();
      }
    }

    /// <summary>
    /// An empty list does nothing. The getter returns the live list, so AddRange changes it in
    /// place and the count has to be refreshed explicitly. Example: 3 existing records plus 2 added
    /// gives RecordCount 5.
    /// </summary>
    public void AddFilterKeys(List<FilterKeysList> filterKeys) {
      if (filterKeys.Count > 0) {
        if (FilterKeys == null) {
          FilterKeys = new List<FilterKeysList>();
        }
        FilterKeys.AddRange(filterKeys);
        RefreshRecordCount();
      }
    }

    public int FilterCriteriaCount { get; set; }

    public DownSyncJobTemplate Template { get; set; }

    public int RecordCount { get; set; }

    public DownSyncAction DownSyncAction { get; set; }

    public void RefreshRecordCount() {
      RecordCount = (FilterKeys == null) ? 0 : FilterKeys.Count;
    }

    /// <summary>
    /// Defaults to 250 and uses the template's IteratorFetchSize only when it is set.
    /// </summary>
    public int GetEffectiveIteratorFetchSize() {
      int size = 250;
      if (Template != null) {
        if (Template.IteratorFetchSize != null) {
          size = (int)Template.IteratorFetchSize;
        }
      }
      return size;
    }

    /// <summary>
    /// Clamps the value from CalculateEffectiveValue to the template minimum and then to the
    /// maximum, so the maximum wins if the minimum is larger. Example: effective 10 with minimum 50
    /// and maximum 500 gives 50, and effective 900 gives 500. Without a template the result is 250.
    /// </summary>
    public int GetEffectiveCommitTreshold() {
      var commitTreshold = 250;
      if (Template != null) {
        commitTreshold = ValueConversions.CalculateEffectiveValue(Template.SyncCommitTreshold, RecordCount);
        if (commitTreshold < Template.MinSyncCommitTreshold) {
          commitTreshold = Template.MinSyncCommitTreshold;
        }
        if (commitTreshold > Template.MaxSyncCommitTreshold) {
          commitTreshold = Template.MaxSyncCommitTreshold;
        }
        return commitTreshold;
      }
      return 250;
    }

    public string GetObjectName() {
      if (Template != null) {
        // The table name is preferred, and the XML element name is used when no table name is set.
        return Template.XmlParseJobTemplate.TableName ?? Template.XmlParseJobTemplate.XmlElementName;
      }
      return "";
    }

    public string GetRootElementName() {
      if (Template != null) {
        return Template.XmlParseJobTemplate.XmlElementName;
      }
      return "";
    }

    public TableFields GetPrimaryKeys() {
      if (Template != null) {
        return Template.XmlParseJobTemplate.PrimaryKeys;
      }
      return new TableFields();
    }

    public BDEExpression GetFilterExpression() {
      if (_filterExpression == null) {
        PrepairFilterExpression();
      }
      return _filterExpression;
    }

    /// <summary>
    /// Reading this property can rebuild the filter. With filter keys or a template filter element
    /// and no callback, it reruns PrepairFilterExpression from position 0 and replaces
    /// _filterExpression. Otherwise it reports fixed text for a BdeModel, or the callback's filter
    /// for the first chunk. If none of these applies, it returns the last stored string.
    /// </summary>
    public string FilterExpressionString {
      get {
        if ((FilterKeys != null || !string.IsNullOrWhiteSpace(Template.FilterElement)) && Template.FilterParametersCallback == null) {
          PrepairFilterExpression();
        } else {
          if (Template.BdeModel != null) {
            _filterExpressionString = "Defined by BdeModel object";
          } else if (Template.FilterParametersCallback != null) {
            var filterString = Template.FilterParametersCallback(this, 0, SyncService.MAX_SYNC_FILTER_SIZE); 
            _filterExpressionString = filterString;
          }
        }
        return _filterExpressionString;
      }
      set {
        _filterExpressionString = value;
      }
    }

    /// <summary>
    /// Builds an OR of per-record expressions, each an AND of the record's key fields, starting at
    /// fromPosition. It stops before a record whose estimated length would push the total past
    /// MAX_SYNC_FILTER_SIZE. Returns how many records from fromPosition were passed when it
    /// stopped, or -1 when every record fit or the template filter was used.
    /// </summary>
    public int PrepairFilterExpression(int fromPosition = 0) {
      _filterExpression = null;
      StringBuilder filterExpressionString = new StringBuilder();
      StringBuilder filterExpressionKeyFieldString = new StringBuilder();
      var maxFilterLength = SyncService.MAX_SYNC_FILTER_SIZE;
      var filterLengthLimit = 151; // complete expression overhead
      var expressionOverheadLength = 0;
      var processedKeys = 0;
      var nextLastDocumentIndex = -1;
      if (FilterKeys == null) {
        if (!string.IsNullOrWhiteSpace(Template.FilterElement)) {
          expressionOverheadLength = 150 + Template.FilterElement.Length + Template.FilterValue.Length;
          _filterExpression = BDEExpression.Create(ComparisonOperator.EQUAL, Template.FilterElement, Template.FilterValue);
          filterExpressionString.AppendFormat("{0} {1} {2}", Template.FilterElement, ComparisonOperator.EQUAL, Template.FilterValue);
          Logger.Sync("Filter: {0}", filterExpressionString.ToString());
          processedKeys++;
        }
      } else {
        var expressions = new List<BDEExpression>();
        // With key records the running estimate starts at 227 characters.
        filterLengthLimit += 76; // index filters expression overhead + reference table overhead
        foreach (var filterRecord in FilterKeys.Skip(fromPosition)) {

          // Do not include deleted records in download filter.
          if (filterRecord.Action != Utils.EnumToLnString(DownSyncCache.Action.Delete)) {
            var filterFieldExpressions = new List<BDEExpression>();
            var k = 0;
            expressionOverheadLength = 0;
            foreach (var filterValue in filterRecord.Keys) {
              if (filterValue.KeyCode != null) {
                // An empty KeyCode is compared with null rather than with an empty string. Keys
                // whose KeyCode is null are left out of the record's expression.
                filterFieldExpressions.Add(BDEExpression.Create(ComparisonOperator.EQUAL, this.GetRootElementName() + "." + this.Template.GetKeyName(k), string.IsNullOrEmpty(filterValue.KeyCode) ? null : filterValue.KeyCode));
                // Each field is estimated at 7 characters plus the key code length plus 12, and a
                // record with several fields adds 7 for the AND. Example: codes "A100" and "B2"
                // give (7+4+12)+(7+2+12)+7 = 51, so the estimate grows from 227 to 278.
                expressionOverheadLength += "t1.cadr".Length + (filterValue.KeyCode == null ? 0 : filterValue.KeyCode.Length) + 12;
                k++;
              }
            }
            if (filterFieldExpressions.Count() > 1) {
              expressionOverheadLength += 7;
            }
            if (filterLengthLimit + expressionOverheadLength > maxFilterLength) {
              // Record will not be added to the filter due to too long filter
              // Record needs to be filtered upon in record by record requests
              nextLastDocumentIndex = processedKeys;
              break;
            }
            if (filterFieldExpressions.Count() > 1) {
              expressions.Add(BDEExpression.Create(LogicalOperator.AND, filterFieldExpressions.ToArray()));
            } else if (filterFieldExpressions.Count() == 1) {
              expressions.Add(filterFieldExpressions[0]);
            }
            filterLengthLimit += expressionOverheadLength;
          }

          // The readable "keys IN values" text is built for every record, deleted ones included,
          // and is kept separate from the BDE expression. It feeds the log and
          // _filterExpressionString.
          filterExpressionKeyFieldString = new StringBuilder();
          foreach (var filterValue in filterRecord.Keys) {
            if (filterExpressionKeyFieldString.Length == 0) {
              filterExpressionKeyFieldString.AppendFormat("{0} IN {1} ", this.GetPrimaryKeys().GetSeparatedXmlFieldString(), filterValue);
            } else {
              filterExpressionKeyFieldString.Append(", " + ((filterValue == null) ? null : filterValue.ToString()));
            }
          }
          filterExpressionString.Append(filterExpressionKeyFieldString);
          processedKeys++;
        }

        // The OR is created from whatever record expressions were collected, which may be none.
        _filterExpression = BDEExpression.Create(LogicalOperator.OR, expressions.ToArray());

        Logger.Sync("Filter on keyfields, " + filterExpressionString.ToString());
      }

      if (filterExpressionString.Length == 0) {
        _filterExpressionString = "";
      } else {
        _filterExpressionString = filterExpressionString.ToString();
      }

      return nextLastDocumentIndex;
    }

    /// <summary>
    /// Prefixes each field key with bdeName, so key "status" with bdeName "Item" becomes
    /// "Item.status". When nested groups exist, each group's fields are joined by that group's
    /// operator, the groups are joined by the top operator, and the top-level FieldExpressions are
    /// ignored. Otherwise the top-level fields are joined directly.
    /// </summary>
    public void PrepairInitialLoadFilterExpression(FilterExpression filterExpression, string bdeName) {
      var expressions = new List<BDEExpression>();
      if (filterExpression.FilterExpressions != null && filterExpression.FilterExpressions.Count > 0) {
        foreach (var nestedFilterExpression in filterExpression.FilterExpressions) {
          var nestedExpressions = new List<BDEExpression>();
          foreach (var fieldExpression in nestedFilterExpression.FieldExpressions) {
            nestedExpressions.Add(BDEExpression.Create(
              TranslateComparisonOperator(fieldExpression.Operator),
              string.Format("{0}.{1}", bdeName, fieldExpression.Key),
              fieldExpression.Value
            ));
          }
          expressions.Add(BDEExpression.Create(
            TranslateFieldOperator(nestedFilterExpression.Operator),
            nestedExpressions.ToArray()
          ));
        }
      } else {
        foreach (var fieldExpression in filterExpression.FieldExpressions) {
          expressions.Add(BDEExpression.Create(
            TranslateComparisonOperator(fieldExpression.Operator),
            string.Format("{0}.{1}", bdeName, fieldExpression.Key),
            fieldExpression.Value
          ));
        }
      }
      _filterExpression = BDEExpression.Create(
        TranslateFieldOperator(filterExpression.Operator),
        expressions.ToArray()
      );
    }

    /// <summary>
    /// Returns whatever _filterExpression holds, so PrepairInitialLoadFilterExpression has to run
    /// first. A later PrepairFilterExpression call would replace the result.
    /// </summary>
    public BDEExpression GetInitialLoadFilterExpression() {
      return _filterExpression;
    }

    ComparisonOperator TranslateComparisonOperator(ComparerOperator comparerOperator) {
      // Like maps to LIKE; unknown operators fall back to EQUAL.
      if (comparerOperator == ComparerOperator.Like) return ComparisonOperator.LIKE;
      if (comparerOperator == ComparerOperator.NotEqual) return ComparisonOperator.NOT_EQUAL;
      if (comparerOperator == ComparerOperator.Less) return ComparisonOperator.LESS;
      if (comparerOperator == ComparerOperator.LessOrEqual) return ComparisonOperator.LESS_OR_EQUAL;
      if (comparerOperator == ComparerOperator.Greater) return ComparisonOperator.GREATER;
      if (comparerOperator == ComparerOperator.GreaterOrEqual) return ComparisonOperator.GREATER_OR_EQUAL;
      return ComparisonOperator.EQUAL;
    }

    /// <summary>
    /// Only Or maps to OR; every other FieldOperator value joins with AND.
    /// </summary>
    LogicalOperator TranslateFieldOperator(FieldOperator fieldOperator) {
      if (fieldOperator == FieldOperator.Or) return LogicalOperator.OR;
      return LogicalOperator.AND;
    }
  }
}
