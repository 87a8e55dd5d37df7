/*
 * Maps the SerializedItem table for SQLite and supplies lookup queries that return
 * CodeDescriptionEntity rows joined to the description of their Item. The constructor assigns two
 * query delegates: an unfiltered one and a filtered one whose filter string, split on Entity.PKS,
 * selects serials by item, by installation group, or by both. When a result spans several items,
 * Code is composed from the serial number and item code. When it is limited to one item, Code
 * stays the bare serial number and a description equal to the item's is blanked. A nested paged
 * list pages serials by Pk with optional text search, and a static helper sets display text from
 * the profile's readable identifier settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
  public class SerializedItemCodeDescriptionEntity : CodeDescriptionEntityBase
  {
    /// <summary>
    /// Each filter code is the first segment of a filter string split on Entity.PKS; for example
    /// OnInstallationGroupAndItem, a group code and an item code joined by that separator select
    /// the serials of one item within one group.
    /// </summary>
    public const string FILTER_CODE_ON_INSTALLATIONGROUP_AND_ITEM = "OnInstallationGroupAndItem"; // filter code followed by installation group and item code
    public const string FILTER_CODE_ON_INSTALLATIONGROUP = "OnInstallationGroup"; // filter code followed by installation group
    public const string FILTER_CODE_ON_ITEM = "OnItem"; // filter code followed by item code
    
    public SerializedItemCodeDescriptionEntity()
    {
      // The main code query
      CodeDescriptionQuery = (connection, readableIdentifierType) =>
      {
        // Code2 carries the serial number and Code3 the item code so the composer below can build
        // Code from both; Filter1 carries the service item flag.
        string sql =
          "SELECT" +
          " SRI.Id, SRI.SerialNumber AS Code2, SRI.Description, SRI.ItemCode As Code3, ITM.Description AS Description2, SRI.IsServiceItem AS Filter1" + //note that field codes and aliases must be identical to CodeDescriptionEntity column names, which SerializedItemCodeDescriptionEntity derives from
          " FROM SerializedItem AS SRI" +
          " LEFT JOIN Item AS ITM ON ITM.ItemCode = SRI.ItemCode" +
          QueryOrderByPart(ReadableIdentifierType.CodeAndDescription, "SRI.SerialNumber", "SRI.ItemCode");

        // There is no WHERE clause, so dummy and superseded serials are returned here even though
        // the filtered queries exclude them.
        List<CodeDescriptionEntity> result = connection.Query<CodeDescriptionEntity>(sql);
        var composer = new ReadableIndentifierComposer(typeof(Item).Name, ReadableIdentifierType.CodeAndDescription);
        foreach (var cde in result)
        {
          // Code is overwritten with the composed serial and item identifier, so it no longer
          // equals the bare serial number.
          cde.Code = composer.Compose(cde.Code2, cde.Code3);
        }
        return result;
      };

      // The filtered code query
      FilteredCodeDescriptionQuery = (connection, readableIdentifierType, filterCode) =>
      {
        // With a null or empty filter code the query falls through to the item filter with an
        // empty item code.
        var filterArgs = FILTER_CODE_ON_ITEM;
        string filterValue = "";
        string filterItemCode = "";

        if (!string.IsNullOrEmpty(filterCode))
        {
          string[] filterParams = filterCode.Split(Entity.PKS);
          // One segment is read as an item code. Two are read as filter code and value. Three or
          // more add an item code, and any further segments are ignored. For example,
          // OnInstallationGroup plus PKS plus G1 gives filterArgs OnInstallationGroup and
          // filterValue G1.
          if (filterParams.Count() == 1)
          {
            filterArgs = FILTER_CODE_ON_ITEM;
            filterValue = filterParams[0];
          }
          if (filterParams.Count() == 2)
          {
            filterArgs = filterParams[0];
            filterValue = filterParams[1];
          }
          if (filterParams.Count() > 2)
          {
            filterArgs = filterParams[0];
            filterValue = filterParams[1];
            filterItemCode = filterParams[2];
          }
        }

        List<CodeDescriptionEntity> result;
        // An unrecognised filter code reaches the default branch, where filterValue is used as an
        // item code.
        switch (filterArgs)
        {
          case FILTER_CODE_ON_INSTALLATIONGROUP_AND_ITEM:
            {
              // Dummy and superseded rows are excluded, and NULL in either column counts as
              // neither, because NOT NULL and NULL <> 'superseded' do not evaluate to true in SQL.
              string sql =
                //note that field codes and aliases must be identical to CodeDescriptionEntity column names, which SerializedItemCodeDescriptionEntity derives from
                "SELECT" +
                " SRI.Id, SRI.SerialNumber AS Code, SRI.Description, ITM.Description AS Description2, SRI.IsServiceItem AS Filter1" +
                " FROM SerializedItem AS SRI" +
                " LEFT JOIN Item AS ITM ON ITM.ItemCode = SRI.ItemCode" +
                " WHERE SRI.InstallationGroupCode = ? AND SRI.ItemCode = ? AND (NOT SRI.DummySerialNumber OR SRI.DummySerialNumber IS NULL) AND (SRI.Status <> 'superseded' OR SRI.Status IS NULL)" +
                QueryOrderByPart(ReadableIdentifierType.CodeAndDescription, "SRI.SerialNumber", "SRI.Description");

              // Parameters bind by position: the group code to the first ? and the item code to
              // the second. With only two segments, filterItemCode stays empty and matches only
              // rows whose item code is the empty string.
              result = connection.Query<CodeDescriptionEntity>(sql, filterValue, filterItemCode);
              //Hide the top of each group as it is the Desciption of the item rules table
              foreach (var cde in result)
              {
                // A serial whose description equals its item's description gets a null
                // Description, so only descriptions that differ from the item's remain.
                if (cde.Description == cde.Description2)
                  cde.Description = null;
              }
            }
            break;

          case FILTER_CODE_ON_INSTALLATIONGROUP:
            {
              // A group can hold serials of several items, so serial number and item code are both
              // selected and composed into Code as in the main query. Rows are ordered by serial
              // number and then item description.
              string sql =
                "SELECT" +
                " SRI.Id, SRI.SerialNumber AS Code2, SRI.Description, SRI.ItemCode As Code3, ITM.Description AS Description2, SRI.IsServiceItem AS Filter1" +
                " FROM SerializedItem AS SRI" +
                " LEFT JOIN Item AS ITM ON ITM.ItemCode = SRI.ItemCode" +
                " WHERE SRI.InstallationGroupCode = ? AND (NOT SRI.DummySerialNumber OR SRI.DummySerialNumber IS NULL) AND (SRI.Status <> 'superseded' OR SRI.Status IS NULL)" +
                QueryOrderByPart(ReadableIdentifierType.CodeAndDescription, "SRI.SerialNumber", "ITM.Description");

              result = connection.Query<CodeDescriptionEntity>(sql, filterValue);
              var composer = new ReadableIndentifierComposer(typeof(Item).Name, ReadableIdentifierType.CodeAndDescription);
              foreach (var cde in result)
              {
                cde.Code = composer.Compose(cde.Code2, cde.Code3);
              }
            }
            break;

          case FILTER_CODE_ON_ITEM:
          default:
            {
              // Only one item is involved, so Code is the bare serial number, as in the group and
              // item case.
              string sql =
                //note that field codes and aliases must be identical to CodeDescriptionEntity column names, which SerializedItemCodeDescriptionEntity derives from
                "SELECT" +
                " SRI.Id, SRI.SerialNumber AS Code, SRI.Description, ITM.Description AS Description2, SRI.IsServiceItem AS Filter1" +
                " FROM SerializedItem AS SRI" +
                " LEFT JOIN Item AS ITM ON ITM.ItemCode = SRI.ItemCode" +
                " WHERE SRI.ItemCode = ? AND (NOT SRI.DummySerialNumber OR SRI.DummySerialNumber IS NULL) AND (SRI.Status <> 'superseded' OR SRI.Status IS NULL)" +
                QueryOrderByPart(ReadableIdentifierType.CodeAndDescription, "SRI.SerialNumber", "SRI.Description");

              result = connection.Query<CodeDescriptionEntity>(sql, filterValue);
              //Hide the top of each group as it is the Desciption of the item rules table
              foreach (var cde in result)
              {
                if (cde.Description == cde.Description2)
                  cde.Description = null;
              }
            }
            break;
        }
        return result;
      };
    }

    [SQLite.PrimaryKey, SQLite.AutoIncrement]
    public override int? Id { get; set; }

    [SQLite.MaxLength(47), SQLite.Indexed("SerializedItem_LogicalKey", 2, Unique = true)]
    public string ItemCode { get; set; }

    /// <summary>
    /// Stored in the SerialNumber column. Together with ItemCode it forms the unique
    /// SerializedItem_LogicalKey index, with the serial number as the first key column.
    /// </summary>
    [SQLite.MaxLength(30), SQLite.Indexed("SerializedItem_LogicalKey", 1, Unique = true), SQLite.Column("SerialNumber")]
    public override string Code { get; set; }

    [SQLite.MaxLength(100)]
    public override string Description { get; set; }

    /// <summary>
    /// StatusString is the persisted column and Status is its enum view. Both read and write the
    /// same "Status" value in the base store, so setting one changes what the other returns.
    /// </summary>
    [SQLite.MaxLength(255), SQLite.Column("Status")]
    public string StatusString 
    { 
      get { return GetValue<string>("Status"); } 
      set { SetValue<string>("Status", value); } 
    }
    [SQLite.Ignore]
    public SerializedItemStatus Status 
    { 
      get { return GetEnum<SerializedItemStatus>("Status"); } 
      set { SetEnum<SerializedItemStatus>("Status", value); } 
    }

    /// <summary>
    /// Kept in the base value store; the filtered queries skip rows where this is true.
    /// </summary>
    public bool DummySerialNumber
    {
      get { return GetValue<bool>("DummySerialNumber"); }
      set { SetValue<bool>("DummySerialNumber", value); }
    }
    [SQLite.MaxLength(30)]
    public string AlternateSerialNumber { get; set; }
    [SQLite.MaxLength(47)]
    public string TopItem { get; set; }
    [SQLite.MaxLength(30)]
    public string TopSerialNumber { get; set; }
    [SQLite.MaxLength(30)]
    public string LotCode { get; set; }

    public bool IsServiceItem { get; set; }

    [SQLite.MaxLength(22)]
    public string ImageUUId { get; set; }

    [SQLite.MaxLength(36)]
    public string ImageStandardUUId { get; set; }

    public DateTime? ImageLastModificationDate { get; set; }

    [SQLite.MaxLength(9)]
    public string SoldToContactCode { get; set; }

    [SQLite.MaxLength(9)]
    public string TechnicalContactCode { get; set; }

    [SQLite.MaxLength(9)]
    public string InUseByContactCode { get; set; }

    [SQLite.MaxLength(9)]
    public string OperatorContactCode { get; set; }

    [SQLite.MaxLength(9)]
    public string LocationAddressCode { get; set; }

    [SQLite.MaxLength(9)]
    public string OwnerCode { get; set; }

    [SQLite.MaxLength(20), SQLite.Column("ActualLocationType")]
    public string ActualLocationTypeString 
    { 
      get { return GetValue<string>("ActualLocationType"); } 
      set { SetValue<string>("ActualLocationType", value); } 
    }
    [SQLite.Ignore]
    public SerializedItemLocationType ActualLocationType 
    { 
      get { return GetEnum<SerializedItemLocationType>("ActualLocationType"); } 
      set { SetEnum<SerializedItemLocationType>("ActualLocationType", value, new string[] { "ActualLocationTypeString" }); } 
    }

    [SQLite.MaxLength(6)]
    public string ActualLocationCode { get; set; }

    /// <summary>
    /// Builds a generic paged list over the SerializedItem table with SerialNumber as the code
    /// column and Description as the description column; getFilterSql is handed on to that list.
    /// </summary>
    public static CodeDescriptionPagedList GetPagedList(Func<string, string> getFilterSql)
    {
      return new CodeDescriptionPagedList(CommonAppCore.DataConnection, typeof(SerializedItem).Name, "SerialNumber", "Description", null, getFilterSql);
    }

    // This custom pagedlist is based on displaying: Code2 = 'SerialNumber', Description='SerialDesription', Code3='ItemCode' , Description2= 'ItemDescription' and some custom display formatingbased on the readable identifier and description situation
    // The pk of the listview will be pk of the serializeditem
    public static SerialAndItemCodeDescriptionPagedList GetSerialAndItemPagedList(Func<string> getFilterSql = null)
    {
      // No fixed filter SQL is given here, so only the getFilterSql callback and the search text
      // narrow the rows.
      return new SerialAndItemCodeDescriptionPagedList(CommonAppCore.DataConnection, null, getFilterSql);
    }
      
    /// <summary>
    /// Rows keep the serialized item's Pk in Code, so positions and keys refer to the Pk, while
    /// DisplayText shows the composed serial number and item code.
    /// </summary>
    public class SerialAndItemCodeDescriptionPagedList : PagedList<CodeDescriptionEntity>
    {
      private string _filterSql;
      private Func<string> _getFilterSql;
      private string _oderBySql;
      private ReadableIndentifierComposer _readableIndentifierComposer;
      private IDataConnection _dataConnection;

      public SerialAndItemCodeDescriptionPagedList(IDataConnection dataConnection, string filterSql = null, Func<string> getFilterSql = null)
      {
        // The page fetcher and the position finder must apply the same filters and the same Pk
        // order, or a returned position would not point at the row in the fetched pages.
        SetDataDelegates(GetCodeDescriptionListItems, GetCodeDescriptionItemPosition);

        _dataConnection = dataConnection;
        _filterSql = filterSql;
        _getFilterSql = getFilterSql;
        _readableIndentifierComposer = new ReadableIndentifierComposer("SerializedItem", ReadableIdentifierType.CodeAndDescription);
        _oderBySql = GetOrderBySql();
      }

      /// <summary>
      /// viewFilter is the search text and must be a string when present; null means no text
      /// search.
      /// </summary>
      private List<CodeDescriptionEntity> GetCodeDescriptionListItems(int skip, int limit, object viewFilter = null)
      {
        string matchText = null;
        if (viewFilter != null)
        {
          matchText = (string)viewFilter;
        }

        // Compose sql
        //
        string sqlStmt =
          "SELECT" +
          " SRI.Pk AS Code, SRI.SerialNumber AS Code2, SRI.Description, SRI.ItemCode As Code3, ITM.Description AS Description2," +
          " SRI.IsServiceItem AS Filter1" +
          " FROM SerializedItem AS SRI" +
          " LEFT JOIN Item AS ITM ON ITM.ItemCode = SRI.ItemCode " +
          AssembleWhereClause(null, matchText, "?1") + " " +
          _oderBySql + " " +
          string.Format("LIMIT {0} OFFSET {1}", limit, skip);

        // Read items
        //
        List<CodeDescriptionEntity> result = _dataConnection.Query<CodeDescriptionEntity>(sqlStmt, LikeString(matchText));

        // Format
        //
        foreach (var cde in result)
        {
          // DisplayText combines serial number and item code, while Code keeps the Pk that
          // identifies the row.
          cde.DisplayText = _readableIndentifierComposer.Compose(cde.Code2, cde.Code3);
        }

        return result;
      }

      /// <summary>
      /// Returns -1 when the Pk is not among the filtered rows. Otherwise it returns the zero-based
      /// index of the row in Pk order.
      /// </summary>
      private int GetCodeDescriptionItemPosition(object value, object viewFilter = null)
      {
        string pk = (string)value;
        string matchText = null;
        if (viewFilter != null)
        {
          matchText = (string)viewFilter;
        }

        // Determine if item is present in current result set.
        string sqlStmtD =
          " SELECT COUNT()" +
          " FROM SerializedItem AS SRI " +
          AssembleWhereClause("SRI.Pk = ?1", matchText, "?2") +
          "LIMIT 1"; // limit is for fault, SHOULD always be 1 anyway

        // ?1 binds the Pk and ?2 the LIKE pattern, matching the placeholders handed to
        // AssembleWhereClause.
        bool isItemPresent = (_dataConnection.ExecuteScalar<int>(sqlStmtD, pk, LikeString(matchText)) > 0);

        if (!isItemPresent)
        {
          return -1; // not present: return
        }

        // Item is present, determine its position
        string sqlStmtP =
          " SELECT COUNT()" +
          " FROM SerializedItem AS SRI " +
          AssembleWhereClause("SRI.Pk < ?1", matchText, "?2") + " " +
          _oderBySql;

        // get numbers of items preceding the item referred to by key
        return _dataConnection.ExecuteScalar<int>(sqlStmtP, pk, LikeString(matchText));
      }

      /// <summary>
      /// Joins the optional fixed condition, the constructor's filter SQL, the callback's filter
      /// SQL and the search clause with AND, and adds WHERE only when at least one part is present.
      /// The callback runs again on every call, so a change to its filter takes effect on the next
      /// page or position request. The count queries do not join Item, so callback filters must
      /// refer only to SRI columns.
      /// </summary>
      private string AssembleWhereClause(string whereSql, string searchText, string searchTextPlaceHolder)
      {
        string filterSql = _filterSql;
        string keysAssemblySql = _getFilterSql?.Invoke();
        string result = "";
        if (!string.IsNullOrEmpty(whereSql))
          result += whereSql;
        if (!string.IsNullOrEmpty(filterSql))
        {
          if (result.Length > 0) result += " AND";
          result += " (" + filterSql + ")";
        }
        if (!string.IsNullOrEmpty(keysAssemblySql))
        {
          if (result.Length > 0) result += " AND";
          result += " (" + keysAssemblySql + ")";
        }
        if (!string.IsNullOrEmpty(searchText))
        {
          if (result.Length > 0) result += " AND ";
          // The search matches serial number or serial description, but never the item
          // description.
          result += string.Format(" (SRI.SerialNumber LIKE {0} OR SRI.Description LIKE {0})", searchTextPlaceHolder);
        }
        if (result.Length > 0) return " WHERE " + result;
        return result;
      }

      private string GetOrderBySql()
      {
        return " ORDER BY Pk";
      }

      /// <summary>
      /// Wraps the text in % so LIKE matches it anywhere. A null text gives "%%", although then no
      /// LIKE clause is written.
      /// </summary>
      private string LikeString(string matchString)
      {
        return ("%" + matchString + "%");
      }
    }      
    
    /// <summary>
    /// Sets DisplayText on rows shaped like the item-filtered query, where Code is the serial
    /// number. When the profile has an item-specific readable identifier, that setting decides;
    /// otherwise the general ReadableIdentifier does. For CodeAndDescription or DescriptionAndCode,
    /// a row whose Description equals Description2 shows only its code, and any other row shows
    /// code and description composed. For any other setting, DisplayText is left unchanged.
    /// </summary>
    public static void SetSerializedListItemDisplayText(List<CodeDescriptionEntity> serializedItems)
    {
      if (AppCore.ProfileEnvironmentSettings.HasItemSpecificReadableIdentifier == true)
      {
        var itemSpecifiedId = AppCore.ProfileEnvironmentSettings.ItemSpecificReadableIdentifier;
        if ((itemSpecifiedId == ReadableIdentifierType.CodeAndDescription) ||
            (itemSpecifiedId == ReadableIdentifierType.DescriptionAndCode) ||
            (itemSpecifiedId == ReadableIdentifierType.DescriptionAndCode))
        {
          // The composer is always built with CodeAndDescription, so both accepted settings
          // compose in the same way.
          var composer = new ReadableIndentifierComposer(typeof(SerializedItem).Name, ReadableIdentifierType.CodeAndDescription);
          serializedItems.ForEach(x => x.DisplayText = x.Description == x.Description2 ? x.Code : composer.Compose(x.Code, x.Description));
        }
      }
      else
      {
        var setting = AppCore.ProfileEnvironmentSettings.ReadableIdentifier;
        if ((setting == ReadableIdentifierType.CodeAndDescription) ||
            (setting == ReadableIdentifierType.DescriptionAndCode) ||
            (setting == ReadableIdentifierType.DescriptionAndCode))
        {
          var composer = new ReadableIndentifierComposer(typeof(SerializedItem).Name, ReadableIdentifierType.CodeAndDescription);
          serializedItems.ForEach(x => x.DisplayText = x.Description == x.Description2 ? x.Code : composer.Compose(x.Code, x.Description));
        }
      }
    }
  }
}
