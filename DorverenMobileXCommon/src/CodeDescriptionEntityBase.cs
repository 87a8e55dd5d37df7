/*
 * Defines the shared shape of code/description lookup rows and a paged list that reads them from a
 * table by SQL. Subtypes hand query delegates to the static loader, and equality rests on Code
 * alone. The nested paged list takes a table name, the code and description column names and
 * optional filters. It builds one sort clause from the readable identifier type and uses it both
 * to fetch pages and to find a code's zero-based index, so both see rows in the same order. A
 * caller's view filter is search text matched with LIKE against both columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common.Lib;
using SQLite;

namespace Dorveren.MobileX.Common
{
    public class CodeDescriptionEntityBase : Entity
    {
        /// <summary>
        /// Supplies the rows for an unfiltered lookup. Ignore keeps this delegate, like the other
        /// Ignore members, out of the SQLite table mapping.
        /// </summary>
        [Ignore]
        public Func<IDataConnection, ReadableIdentifierType, List<CodeDescriptionEntity>> CodeDescriptionQuery { get; set; }
        
        [Ignore]
        public Func<IDataConnection, ReadableIdentifierType, string, List<CodeDescriptionEntity>> FilteredCodeDescriptionQuery { get; set; }

        public override int? Id { get; set; }

        public virtual string Code { get; set; }
        public virtual string Description { get; set; }

        [Ignore]
        public string DisplayText { get; set; }

        [Ignore]
        public Entity Entity { get; set; }

        /// <summary>
        /// The other object must be a CodeDescriptionEntity with the same Code, where two nulls
        /// count as equal. Description and Id are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            CodeDescriptionEntity codeDescriptionEntity = obj as CodeDescriptionEntity;
            if(codeDescriptionEntity == null)
                return false;
            return Object.Equals(Code, codeDescriptionEntity.Code);
        }
        
        /// <summary>
        /// Keeps hashing in step with Equals by hashing only Code, so a null code hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            return Code?.GetHashCode() ?? 0;
        }
        
        /// <summary>
        /// Leads with the description for description-first types and with the code otherwise,
        /// using bare column names. For DescriptionAndCode with columns Code and Descr the result
        /// is " ORDER BY Descr, Code ". DescriptionDefaultToCode and Code sort on a single column,
        /// and any other value sorts by code.
        /// </summary>
        protected string QueryOrderByPart(ReadableIdentifierType readableIdentifierType, string codeField, string descriptionField)
        {
            string orderByPart = " ORDER BY ";
            switch (readableIdentifierType)
            {
                case ReadableIdentifierType.DescriptionDefaultToCode:
                    orderByPart += descriptionField + " ";
                    break;
                case ReadableIdentifierType.DescriptionAndCode:
                    orderByPart += descriptionField + ", " + codeField + " ";
                    break;
                case ReadableIdentifierType.Code:
                    orderByPart += codeField + " ";
                    break;
                case ReadableIdentifierType.CodeAndDescription:
                    orderByPart += codeField + ", " + descriptionField + " ";
                    break;
                default:
                    orderByPart += codeField + " ";
                    break;
            }

            return orderByPart;
        }
        
        /// <summary>
        /// Hands its page and position methods to the base PagedList as delegates.
        /// </summary>
        public class CodeDescriptionPagedList : PagedList<CodeDescriptionEntity>
        {
            private const string TABLE_ALIAS = "TBL";
            
            private string _entityType;
            private string _codeField;
            private string _descriptionField;
            private string _filterSql;
            private Func<string, string> _getFilterSql;
            private string _oderBySql;
            private ReadableIndentifierComposer _readableIndentifierComposer;
            private ReadableIdentifierType _readableIdentifierType;
            private IDataConnection _dataConnection;

            /// <summary>
            /// The composer is built before the sort clause because the sort uses the identifier
            /// type the composer settles on, not the argument itself. filterSql is fixed text,
            /// while getFilterSql is called with the table alias each time a WHERE clause is
            /// assembled.
            /// </summary>
            public CodeDescriptionPagedList(IDataConnection dataConnection, string entityType, string codeField, string descriptionField, string filterSql = null, Func<string,string> getFilterSql = null, ReadableIdentifierType readableIdentifierType = ReadableIdentifierType.Undefined)
            {
                SetDataDelegates(GetCodeDescriptionListItems, GetCodeDescriptionItemPosition);
                _dataConnection = dataConnection;
                _entityType = entityType;
                _codeField = codeField;
                _descriptionField = descriptionField;
                _filterSql = filterSql;
                _getFilterSql = getFilterSql;
                _readableIndentifierComposer = new ReadableIndentifierComposer(_entityType, readableIdentifierType);
                _readableIdentifierType = _readableIndentifierComposer.ReadableIdentifierType;
                _oderBySql = DetermineOrderBySql(_readableIdentifierType, codeField, descriptionField);
            }

            /// <summary>
            /// Selects the two columns aliased as Code and Description so they map onto
            /// CodeDescriptionEntity. It then applies the filters with the search pattern as ?1,
            /// sorts with the shared clause, and pages; skip 40 and limit 20 give "LIMIT 20 OFFSET
            /// 40". A non-null viewFilter must be a string, or the cast throws. DisplayText is
            /// recomputed for every row.
            /// </summary>
            private List<CodeDescriptionEntity> GetCodeDescriptionListItems(int skip, int limit, object viewFilter = null)
            {
                string viewFilterString = null;
                if (viewFilter != null)
                    viewFilterString = (string) viewFilter;
                
                string sql = "SELECT " + _codeField + " AS Code, " + _descriptionField + " AS Description FROM " +
                             _entityType + " AS " + TABLE_ALIAS + " " + AssembleWhereClause(null, viewFilterString, "?1") + " " +
                             _oderBySql + " " +
                             string.Format("LIMIT {0} OFFSET {1}", limit, skip);
                List<CodeDescriptionEntity> items = _dataConnection.Query<CodeDescriptionEntity>(sql, LikeString(viewFilterString));
                // Add the DisplayText using the ReadableIndentifierComposer
                foreach (var codeDescriptionEntity in items)
                {
                    codeDescriptionEntity.DisplayText = _readableIndentifierComposer.Compose(codeDescriptionEntity.Code, codeDescriptionEntity.Description);
                }

                return items;
            }

            // value passed in must be a string representing the Code
            private int GetCodeDescriptionItemPosition(object value, object viewFilter = null)
            {
                var code = (string) value;
                string viewFilterString = null;
                if (viewFilter != null)
                    viewFilterString = (string) viewFilter;

                // Step one finds the row for this code under the same filters, with ?1 the code
                // and ?2 the search pattern. The row's description is fetched because the position
                // test compares both columns. A code that the filters or the search exclude gives
                // -1.
                string itemSql = " SELECT " + _codeField + " AS Code, " + _descriptionField + " AS Description FROM " + _entityType + " AS " + TABLE_ALIAS + " " + AssembleWhereClause(_codeField + " = ?1", viewFilterString, "?2") + " LIMIT 1";
                var item = _dataConnection.Query<CodeDescriptionEntity>(itemSql, code, LikeString(viewFilterString)).FirstOrDefault();

                if (item == null)
                    return -1;

                // Step two counts matching rows that sort before the found row, which gives its
                // zero-based index. The position test is wrapped in parentheses, so its OR stays
                // inside the AND with the filters. Here ?1 is the code, ?2 the description and ?3
                // the search pattern. With code ordering and codes A, B and C, only A sorts before
                // B, so B's position is 1.
                string positionSql = " SELECT COUNT() FROM " + _entityType + " AS " + TABLE_ALIAS + " " + AssembleWhereClause(DeterminePositionCountSql(_readableIdentifierType, _codeField, _descriptionField), viewFilterString, "?3") + " " + _oderBySql;

                return _dataConnection.ExecuteScalar<int>(positionSql, new object[] {item.Code, item.Description, LikeString(viewFilterString)});
            }
            
            /// <summary>
            /// Joins up to four conditions with AND, each in parentheses: the caller's test, the
            /// fixed filter, the alias-based filter and a LIKE search on both aliased columns. Null
            /// or empty parts are skipped, and if every part is empty it returns an empty string,
            /// so the query gets no WHERE. For example, with only the filter "Active = 1", columns
            /// Code and Descr and search on ?1, it yields WHERE (Active = 1) AND (TBL.Code LIKE ?1
            /// OR TBL.Descr LIKE ?1).
            /// </summary>
            private string AssembleWhereClause(string whereSql, string searchText, string searchTextPlaceHolder)
            {
                var qry = _filterSql;
                var getQry = _getFilterSql?.Invoke(TABLE_ALIAS);
                string where = "";

                if (!string.IsNullOrEmpty(whereSql))
                {
                    where = where + " " + "(" + whereSql + ")";
                }

                if (!string.IsNullOrEmpty(qry))
                {
                    if (where.Length > 0)
                    {
                        where = where + " AND";
                    }

                    where = where + " " + "(" + qry + ")";
                }
                
                if (!string.IsNullOrEmpty(getQry))
                {
                    if (where.Length > 0)
                    {
                        where = where + " AND";
                    }

                    where = where + " " + "(" + getQry + ")";
                }

                // The search condition is added only for non-empty text, but callers bind a
                // pattern parameter either way.
                if (!string.IsNullOrEmpty(searchText))
                {
                    if (where.Length > 0)
                        where += " AND ";

                    where += string.Format(" ({0} LIKE {2} OR {1} LIKE {2})", TblAlias(_codeField), TblAlias(_descriptionField), searchTextPlaceHolder);
                }

                if(where.Length > 0)
                    where = " WHERE " + where;
                
                return where;
            }

            /// <summary>
            /// Returns the test for "sorts strictly before the row whose code is ?1 and description
            /// is ?2". It compares the same columns, in the same order, as DetermineOrderBySql, so
            /// the two switches must change together or positions will not match pages.
            /// Description-first types compare description and then code; all others compare code
            /// and then description.
            /// </summary>
            protected string DeterminePositionCountSql(ReadableIdentifierType readableIdentifierType, string codeField, string descriptionField)
            {
                string sql = "";
                switch (readableIdentifierType)
                {
                    case ReadableIdentifierType.DescriptionDefaultToCode:
                        sql = $" {TblAlias(descriptionField)} < ?2 OR ({TblAlias(descriptionField)} = ?2 AND {TblAlias(codeField)} < ?1)";
                        break;
                    case ReadableIdentifierType.DescriptionAndCode:
                        sql = $" {TblAlias(descriptionField)} < ?2 OR ({TblAlias(descriptionField)} = ?2 AND {TblAlias(codeField)} < ?1)";
                        break;
                    case ReadableIdentifierType.Code:
                        sql = $" {TblAlias(codeField)} < ?1 OR ({TblAlias(codeField)} = ?1 AND {TblAlias(descriptionField)} < ?2)";
                        break;
                    case ReadableIdentifierType.CodeAndDescription:
                        sql = $" {TblAlias(codeField)} < ?1 OR ({TblAlias(codeField)} = ?1 AND {TblAlias(descriptionField)} < ?2)";
                        break;
                    default:
                        sql = $" {TblAlias(codeField)} < ?1 OR ({TblAlias(codeField)} = ?1 AND {TblAlias(descriptionField)} < ?2)";
                        break;
                }

                return sql;
            }
            
            /// <summary>
            /// Unlike QueryOrderByPart, it qualifies columns with the alias and always adds a
            /// second column to order rows that tie on the first.
            /// </summary>
            protected string DetermineOrderBySql(ReadableIdentifierType readableIdentifierType, string codeField, string descriptionField)
            {
                string sql = "";
                switch (readableIdentifierType)
                {
                    case ReadableIdentifierType.DescriptionDefaultToCode:
                        sql = $" ORDER BY {TblAlias(descriptionField)}, {TblAlias(codeField)}";
                        break;
                    case ReadableIdentifierType.DescriptionAndCode:
                        sql = $" ORDER BY {TblAlias(descriptionField)}, {TblAlias(codeField)}";
                        break;
                    case ReadableIdentifierType.Code:
                        sql = $" ORDER BY {TblAlias(codeField)}, {TblAlias(descriptionField)}";
                        break;
                    case ReadableIdentifierType.CodeAndDescription:
                        sql = $" ORDER BY {TblAlias(codeField)}, {TblAlias(descriptionField)}";
                        break;
                    default:
                        sql = $" ORDER BY {TblAlias(codeField)}, {TblAlias(descriptionField)}";
                        break;
                }
                
                return sql;
            }
            
            /// <summary>
            /// Wraps search text for LIKE, so "ab" becomes "%ab%". Null gives "%%", which is bound
            /// even though no LIKE clause is then added.
            /// </summary>
            private string LikeString(string matchString)
            {
                return "%" + matchString + "%";
            }
            
            private string TblAlias(string field)
            {  // wrapper around aliasing of table names
                return TABLE_ALIAS + "." + field;

            }
        }
    }
}
