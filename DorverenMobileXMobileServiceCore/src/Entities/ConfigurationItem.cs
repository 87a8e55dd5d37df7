using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class ConfigurationItem : CodeDescriptionEntityBase
    {
        /// <summary>
        /// A pared list of configuration item.
        /// </summary>
        public class ConfigurationItemPagedList : PagedList<CodeDescriptionEntity>
        {
            /// <summary>
            /// Item table alias constant.
            /// </summary>
            public const string ITEM_TABLE_ALIAS = "ITM";
            /// <summary>
            /// Serialized Item table alias constant.
            /// </summary>
            public const string SERIALIZED_ITEM_TABLE_ALIAS = "SRI";
            /// <summary>
            /// Where statement clause for Item table.
            /// </summary>
            private const string I_WHERE_STATEMENT = " IsServiceItem";
            /// <summary>
            /// Left join where clause for SerializedItem table.
            /// </summary>
            private const string IWD_LEFT_JOIN = " LEFT JOIN Item AS ITMS ON ITMS.ItemCode = SRI.ItemCode";
            /// <summary>
            /// Where statement clause for SerializedItem table.
            /// </summary>
            private const string IWD_WHERE_STATEMENT = " (SRI.ItemCode IS NOT NULL AND SRI.ItemCode <> '' AND (ITMS.ItemCode IS NULL OR NOT ITMS.IsServiceItem))";
            /// <summary>
            /// The filter string for the paged list.
            /// </summary>
            private string _filterSql;
            /// <summary>
            /// The delegate method for retriving the filter.
            /// </summary>
            private Func<string, string> _getFilterSql;
            /// <summary>
            /// The order by string of the sql.
            /// </summary>
            private string _oderBySql;
            /// <summary>
            /// The readable indentifier composer object.
            /// </summary>
            private ReadableIndentifierComposer _readableIndentifierComposer;
            /// <summary>
            /// The readable identifier type for the sort order.
            /// </summary>
            private ReadableIdentifierType _readableIdentifierType;
            /// <summary>
            /// The data connection object.
            /// </summary>
            private IDataConnection _dataConnection;

            /// <summary>
            /// Initializes a new instance of <see cref="ConfigurationItemPagedList"/> class.
            /// </summary>
            /// <param name="dataConnection">The data connection object.</param>
            /// <param name="filterSql">The filter to apply.</param>
            /// <param name="getFilterSql">The delegate method for retriving the filter.</param>
            /// <param name="readableIdentifierType">The readable identifier type for the sorting order.</param>
            public ConfigurationItemPagedList(IDataConnection dataConnection, string filterSql = null, Func<string, string> getFilterSql = null, ReadableIdentifierType readableIdentifierType = ReadableIdentifierType.Undefined)
            {
                SetDataDelegates(GetCodeDescriptionListItems, GetCodeDescriptionItemPosition);
                _dataConnection = dataConnection;
                _filterSql = filterSql;
                _getFilterSql = getFilterSql;
                // The composer may settle on a different identifier type than the one requested.
                // For that reason, the sort and position SQL are built from its resolved type
                // rather than from the argument.
                _readableIndentifierComposer = new ReadableIndentifierComposer(typeof(Item).Name, readableIdentifierType, null);
                _readableIdentifierType = _readableIndentifierComposer.ReadableIdentifierType;
                _oderBySql = DetermineOrderBySql(_readableIdentifierType, nameof(CodeDescriptionEntity.Code), nameof(CodeDescriptionEntity.Description));
            }

            /// <summary>
            /// Retrieves the CodeDescriptionEntity list items and display properly.
            /// </summary>
            /// <param name="skip">Number of records to skip.</param>
            /// <param name="limit">Number of records to limit.</param>
            /// <param name="viewFilter">filter for the view.</param>
            /// <returns>A list of CodeDescriptionEntity.</returns>
            private List<CodeDescriptionEntity> GetCodeDescriptionListItems(int skip, int limit, object viewFilter = null)
            {
                string searchText = null;

                if (viewFilter != null)
                {
                    searchText = (string)viewFilter;
                }

                //Item sql string
                string nonServiceItemSql = "SELECT ItemCode AS Code, Description AS Description FROM Item AS ITM " +
                    AssembleWhereClause(ITEM_TABLE_ALIAS, I_WHERE_STATEMENT, searchText, "?1", "ItemCode", nameof(Item.Description));

                //SerializedItem sql string
                string serializedItemCodeSql = "SELECT DISTINCT SRI.ItemCode AS Code, '' AS Description FROM SerializedItem AS SRI" +
                    IWD_LEFT_JOIN + " " +
                    AssembleWhereClause(SERIALIZED_ITEM_TABLE_ALIAS, IWD_WHERE_STATEMENT, searchText, "?1", "ItemCode", "");

                //Paging, Order By and Limit for the sql
                string itemSql = nonServiceItemSql + " UNION ALL " + serializedItemCodeSql + " " +
                    _oderBySql + " " + string.Format("LIMIT {0} OFFSET {1}", limit, skip);

                // A single LIKE pattern binds to ?1 in both halves of the UNION. With no search
                // text, the pattern is unused because AssembleWhereClause adds no LIKE clause.
                List<CodeDescriptionEntity> items = _dataConnection.Query<CodeDescriptionEntity>(itemSql, LikeString(searchText));

                foreach (CodeDescriptionEntity item in items)
                {
                    // DisplayText is composed per row in the same readable identifier order that
                    // the list is sorted by.
                    item.DisplayText = _readableIndentifierComposer.Compose(item.Code, item.Description);
                }

                return items;
            }

            /// <summary>
            /// Get the CodeDescriptionEntity list items' position.
            /// </summary>
            /// <param name="value">The search value.</param>
            /// <param name="viewFilter">filter for the view.</param>
            /// <returns>The item position.</returns>
            private int GetCodeDescriptionItemPosition(object value, object viewFilter = null)
            {
                string searchText = (string)value;
                string itemSearchText = searchText;
                string serializedItemSearchText = searchText;
                CodeDescriptionEntity itemCodeDescription = null;
                CodeDescriptionEntity serialItemCodeDescription = null;
                string filterText = null;

                if (viewFilter != null)
                {
                    filterText = (string)viewFilter;
                }

                //Item sql string
                string itemSql = " SELECT ItemCode AS Code, Description AS Description FROM ITEM AS ITM " +
                    AssembleWhereClause(ITEM_TABLE_ALIAS, "ItemCode = ?1 AND IsServiceItem", filterText, "?2", "ItemCode", nameof(Item.Description)) +
                    "LIMIT 1";

                // ?1 is the exact code and ?2 is the LIKE pattern. The LIKE pattern is bound even
                // when there is no filter text, because SQLite ignores a parameter that the
                // statement never references.
                itemCodeDescription = _dataConnection.Query<CodeDescriptionEntity>(itemSql, itemSearchText, LikeString(filterText)).FirstOrDefault();

                //SerializedItem sql string
                string serializedItemSql = " SELECT DISTINCT SRI.ItemCode AS Code, '' AS Description FROM SerializedItem AS SRI" +
                    IWD_LEFT_JOIN + " " +
                    AssembleWhereClause(SERIALIZED_ITEM_TABLE_ALIAS, "SRI.ItemCode = ?1 AND" + IWD_WHERE_STATEMENT, filterText, " ?2", "ItemCode", "") +
                    "LIMIT 1";

                serialItemCodeDescription = _dataConnection.Query<CodeDescriptionEntity>(serializedItemSql, serializedItemSearchText, LikeString(filterText)).FirstOrDefault();

                // -1 means the value is not in the list under the current filter. Paging callers
                // get this instead of a position.
                if (itemCodeDescription == null && serialItemCodeDescription == null)
                {
                    return -1;
                }

                string searchCode = null;
                string searchDescription = null;

                // A service item takes precedence, so its description is used as the sort key. A
                // serial-only code always sorts with an empty description, the same value the list
                // query gives it.
                if (null != itemCodeDescription)
                {
                    searchCode = itemCodeDescription.Code;
                    searchDescription = itemCodeDescription.Description;
                }
                else if (null != serialItemCodeDescription)
                {
                    searchCode = serialItemCodeDescription.Code;
                    searchDescription = "";
                }

                // The position is the number of rows that sort ahead of the target. ?1 binds the
                // target code, ?2 its description and ?3 the LIKE pattern, so the argument order
                // in the ExecuteScalar call must stay code, description, filter.
                string itemPositionSql = " SELECT COUNT()" +
                    " FROM Item AS ITM " + AssembleWhereClause(ITEM_TABLE_ALIAS, "(" + DeterminePositionCountSql(_readableIdentifierType, ITEM_TABLE_ALIAS, "ItemCode", nameof(Item.Description)) + ") AND IsServiceItem", filterText, "?3", "ItemCode", nameof(Item.Description));

                int itemPosition = _dataConnection.ExecuteScalar<int>(itemPositionSql, searchCode, searchDescription, LikeString(filterText));

                // COUNT(DISTINCT) matches the DISTINCT in the list query, so a code held by
                // several serial-numbered rows counts once toward the position, just as it shows
                // once in the list.
                string serializedItemPositionSql = " SELECT COUNT(DISTINCT SRI.ItemCode)" +
                    " FROM SerializedItem AS SRI" + IWD_LEFT_JOIN + " " +
                    AssembleWhereClause(SERIALIZED_ITEM_TABLE_ALIAS, "(" + DeterminePositionCountSql(_readableIdentifierType, SERIALIZED_ITEM_TABLE_ALIAS, nameof(SerializedItem.ItemCode), "") + ") AND" + IWD_WHERE_STATEMENT, filterText, " ?3", nameof(SerializedItem.ItemCode), "") + " AND" + IWD_WHERE_STATEMENT;

                int serializedItemPosition = _dataConnection.ExecuteScalar<int>(serializedItemPositionSql, searchCode, searchDescription, LikeString(filterText));

                // The two counts are added because the list is one UNION ALL of both sources. For
                // example, 12 service items and 3 serial-only codes ranking ahead give a position
                // of 15.
                return itemPosition + serializedItemPosition;
            }

            /// <summary>
            /// Assemble the whole where clause with filter, search and etc.
            /// </summary>
            /// <param name="tblAlias">Table alias name.</param>
            /// <param name="whereSql">The where statement.</param>
            /// <param name="searchText">The value to be searched on.</param>
            /// <param name="searchTextPlaceHolder">Parameter place holder.</param>
            /// <param name="codeField">The code table column.</param>
            /// <param name="descriptionField">The description table column.</param>
            /// <returns>The constructed where completement sql. Note: return value includs the 'where' statement.</returns>
            private string AssembleWhereClause(string tblAlias, string whereSql, string searchText, string searchTextPlaceHolder, string codeField, string descriptionField)
            {
                string filterSql = _filterSql;

                // The user filter is built per table alias, so the same delegate can yield
                // ITM-qualified or SRI-qualified SQL for each half of the query.
                string filterByUserSql = _getFilterSql?.Invoke(tblAlias);

                string whereCompleteSql = "";

                // Each part is wrapped in parentheses before AND is joined, so an OR inside a
                // caller filter cannot widen the other conditions.
                if (!string.IsNullOrEmpty(whereSql))
                {
                    whereCompleteSql = whereCompleteSql + " (" + whereSql + ")";
                }

                if (!string.IsNullOrEmpty(filterSql))
                {
                    if (whereCompleteSql.Length > 0)
                    {
                        whereCompleteSql += " AND";
                    }
                    whereCompleteSql = whereCompleteSql + " (" + filterSql + ")";
                }

                if (!string.IsNullOrEmpty(filterByUserSql))
                {
                    if (whereCompleteSql.Length > 0)
                    {
                        whereCompleteSql += " AND";
                    }
                    whereCompleteSql = whereCompleteSql + " (" + filterByUserSql + ")";
                }

                if (!string.IsNullOrEmpty(searchText))
                {
                    if (whereCompleteSql.Length > 0)
                    {
                        whereCompleteSql += " AND ";
                    }
                    // When the description column is empty, TblAlias gives '' and the OR side
                    // becomes '' LIKE pattern. This matches every row only when the pattern is
                    // '%%', that is, for empty search text, which is already skipped here.
                    whereCompleteSql += string.Format(" ({0} LIKE {2} OR {1} LIKE {2})", TblAlias(tblAlias, codeField), TblAlias(tblAlias, descriptionField), searchTextPlaceHolder);
                }

                // An empty result adds no WHERE, so callers can concatenate the return value
                // without checking it.
                if (whereCompleteSql.Length > 0)
                {
                    return " WHERE " + whereCompleteSql;
                }
                return whereCompleteSql;
            }

            /// <summary>
            /// Determines the search where clause that will get the item's position.
            /// </summary>
            /// <param name="readableIdentifierType">The readable identifer type.</param>
            /// <param name="tblAlias">Table alias name.</param>
            /// <param name="codeField">The code table column.</param>
            /// <param name="descriptionField">The description table column.</param>
            /// <returns>The constructed where completement sql for getting item's position.</returns>
            protected string DeterminePositionCountSql(ReadableIdentifierType readableIdentifierType, string tblAlias, string codeField, string descriptionField)
            {
                string whereSql = "";

                switch (readableIdentifierType)
                {
                    case ReadableIdentifierType.CodeAndDescription:
                        // In the code-description orders, the description is compared first and
                        // the code breaks ties. This must match the column order that
                        // DetermineOrderBySql produces, or the counted position will not match the
                        // row's index in the list.
                        whereSql = string.Format(" {1} < ?2 OR ({1} = ?2 AND {0} < ?1)", TblAlias(tblAlias, codeField), TblAlias(tblAlias, descriptionField));
                        break;
                    case ReadableIdentifierType.DescriptionAndCode:
                        whereSql = string.Format(" {1} < ?2 OR ({1} = ?2 AND {0} < ?1)", TblAlias(tblAlias, codeField), TblAlias(tblAlias, descriptionField));
                        break;
                    case ReadableIdentifierType.Code:
                        // The code is compared first and the description breaks ties. For example,
                        // with target code B, codes A and B with a smaller description are
                        // counted.
                        whereSql = string.Format(" {0} < ?1 OR ({0} = ?1 AND {1} < ?2)", TblAlias(tblAlias, codeField), TblAlias(tblAlias, descriptionField));
                        break;
                    case ReadableIdentifierType.DescriptionDefaultToCode:
                        whereSql = string.Format(" {0} < ?1 OR ({0} = ?1 AND {1} < ?2)", TblAlias(tblAlias, codeField), TblAlias(tblAlias, descriptionField));
                        break;
                    default:
                        whereSql = string.Format(" {0} < ?1 OR ({0} = ?1 AND {1} < ?2)", TblAlias(tblAlias, codeField), TblAlias(tblAlias, descriptionField));
                        break;
                }

                return whereSql;
            }

            /// <summary>
            /// Determines the sort order sql string.
            /// </summary>
            /// <param name="readableIdentifierType">The readable identifier type.</param>
            /// <param name="codeField">The code table column.</param>
            /// <param name="descriptionField">The description table column.</param>
            /// <returns>The sort order sql.</returns>
            protected string DetermineOrderBySql(ReadableIdentifierType readableIdentifierType, string codeField, string descriptionField)
            {
                string whereSql = "";

                switch (readableIdentifierType)
                {
                    case ReadableIdentifierType.CodeAndDescription:
                        // The columns are the UNION result aliases Code and Description, not table
                        // columns. ORDER BY after a UNION can only name result columns.
                        whereSql = string.Format(" ORDER BY {1}, {0}", codeField, descriptionField);
                        break;
                    case ReadableIdentifierType.DescriptionAndCode:
                        whereSql = string.Format(" ORDER BY {1}, {0}", codeField, descriptionField);
                        break;
                    case ReadableIdentifierType.Code:
                        whereSql = string.Format(" ORDER BY {0}, {1}", codeField, descriptionField);
                        break;
                    case ReadableIdentifierType.DescriptionDefaultToCode:
                        whereSql = string.Format(" ORDER BY {0}, {1}", codeField, descriptionField);
                        break;
                    default:
                        whereSql = string.Format(" ORDER BY {0}, {1}", codeField, descriptionField);
                        break;
                }

                return whereSql;
            }

            /// <summary>
            /// Append the sql string to make it suitable for Like search.
            /// </summary>
            /// <param name="matchString">The string that is to be matched on.</param>
            /// <returns>Appended string for the Like search.</returns>
            private string LikeString(string matchString)
            {
                // A null match string yields "%%", which matches everything.
                return "%" + matchString + "%";
            }

            /// <summary>
            /// Append the sql string to the table alias name.
            /// </summary>
            /// <param name="tblAlias">Table alisa name.</param>
            /// <param name="field">The field.</param>
            /// <returns>The appended string.</returns>
            private string TblAlias(string tblAlias, string field)
            {
                // An empty field name stands for the literal empty description of serial-only
                // rows, so '' is emitted in place of a column reference.
                if (string.Empty == field)
                {
                    return "''";
                }

                return tblAlias + "." + field;
            }
        }

        /// <summary>
        /// Initializes a new instance of <see cref="ConfigurationItem"/> class.
        /// </summary>
        public ConfigurationItem()
        {
            // The dropdown merges service items from Item with serial codes whose Item is missing
            // or is not a service item. The second group is flagged with Filter2 = 1.
            CodeDescriptionQuery = (connection, readableIdentifierType) =>
            {
                //Query from Item table
                List<CodeDescriptionEntity> queryList = new Item().FilteredCodeDescriptionQuery(connection, readableIdentifierType, "SerializedServiceItems");

                //From SerializedItem
                string itemCodeSql = "SELECT DISTINCT SRI.Id, SRI.ItemCode AS Code, '' AS Description, SRI.ItemCode AS Code2, '' AS Code3, 1 AS Filter2" +
                    " FROM SerializedItem AS SRI" +
                    " LEFT JOIN Item AS ITM ON ITM.ItemCode = SRI.ItemCode" +
                    " WHERE SRI.ItemCode IS NOT NULL AND SRI.ItemCode <> ''" +
                    " AND (ITM.ItemCode IS NULL OR NOT ITM.IsServiceItem)" +
                    QueryOrderByPart(readableIdentifierType, "SRI.ItemCode",
                    "SRI.ItemCode");

                queryList.AddRange(connection.Query<CodeDescriptionEntity>(itemCodeSql));

                ReadableIndentifierComposer readableIndentifierComposer = new ReadableIndentifierComposer(typeof(Item).Name, readableIdentifierType, null);

                foreach (CodeDescriptionEntity codeDescription in queryList)
                {
                    // Code is overwritten with the text composed from Code2 and Code3. Serial rows
                    // select their item code as Code2 and an empty Code3, so they keep it.
                    codeDescription.Code = readableIndentifierComposer.Compose(codeDescription.Code2, codeDescription.Code3);
                }

                return queryList;
            };
        }

        /// <summary>
        /// Gets an item record from the database by item code.
        /// </summary>
        /// <param name="itemCode">The item code.</param>
        /// <returns>The item related to the item code; null if no item found or null itemCode.</returns>
        public new static Item GetItemByCode(string itemCode)
        {
            Item itemEntity = null;

            //this query from Item table
            itemEntity = Item.GetItemByCode(itemCode);

            // A service item from Item wins. Otherwise a serial-only code is wrapped as a
            // synthetic Item below.
            if (null != itemEntity && itemEntity.IsServiceItem)
            {
                return itemEntity;
            }

            //this query from SerializedItem table
            string itemCodeSql = "SELECT SRI.*" +
                " FROM SerializedItem AS SRI" +
                " LEFT JOIN Item AS ITM ON ITM.ItemCode = SRI.ItemCode" +
                " WHERE SRI.ItemCode IS NOT NULL AND SRI.ItemCode <> ''" +
                " AND (ITM.ItemCode IS NULL OR NOT ITM.IsServiceItem)" +
                " AND SRI.ItemCode = ? LIMIT 1";

            List<SerializedItem> itemCodeResultList = CommonAppCore.DataConnection.Query<SerializedItem>(itemCodeSql, new object[] { itemCode });

            if (itemCodeResultList.Count > 0)
            {
                // A synthetic Item is marked serialized and not a service item, and it takes its
                // description from the SerializedItem row.
                itemEntity = new Item()
                {
                    Code = itemCodeResultList[0].ItemCode,
                    Description = itemCodeResultList[0].Description,
                    IsLotControlled = false,
                    IsSerialized = true,
                    IsServiceItem = false
                };
            }

            // null is returned when neither table yields a match.
            return itemEntity;
        }

        /// <summary>
        /// Search ItemCode that match with the itemCode for autocomplete service.
        /// </summary>
        /// <param name="connection">The IDataConnection connection.</param>
        /// <param name="itemCode">The text to be matched.</param>
        /// <returns> Collection of Item that match the criteria.</returns>
        public new static List<Item> SearchItemCode(IDataConnection connection, string itemCode)
        {
            List<Item> results = Item.SearchItemCode(connection, itemCode, @alias => @alias + ".IsServiceItem = 1");

            string serialItemCodeSql = "SELECT SRI.*" +
                " FROM SerializedItem AS SRI" +
                " LEFT JOIN Item AS ITM ON ITM.ItemCode = SRI.ItemCode" +
                " WHERE SRI.ItemCode IS NOT NULL AND SRI.ItemCode <> ''" +
                " AND (ITM.ItemCode IS NULL OR NOT ITM.IsServiceItem)" +
                " AND SRI.ItemCode LIKE ?1";

            // A % is added on both sides, so serial codes that contain itemCode anywhere,
            // including at the start, are matched.
            List<SerializedItem> resultSerialItems = CommonAppCore.DataConnection.Query<SerializedItem>(serialItemCodeSql, "%" + itemCode + "%");

            foreach (SerializedItem serialItem in resultSerialItems)
            {
                Item itemAdd = new Item()
                {
                    Code = serialItem.ItemCode,
                    Description = serialItem.Description,
                    IsLotControlled = false,
                    IsSerialized = true,
                    IsServiceItem = false
                };
                results.Add(itemAdd);
            }

            return results;
        }

        /// <summary>
        /// Retrieves a paged list of configuration item entities.
        /// </summary>
        /// <param name="getFilterSql">Delegate method to retrieve the where clause.</param>
        /// <returns>Returns a paged list of configuration item CodeDescription entities.</returns>
        public static ConfigurationItemPagedList GetPagedList(Func<string, string> getFilterSql = null)
        {
            // No static filter is passed. Only the optional per-alias delegate narrows the list.
            return new ConfigurationItemPagedList(CommonAppCore.DataConnection, null, getFilterSql);
        }
    }
}
