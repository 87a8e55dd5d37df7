/*
 * Adds extra code, filter and description columns to the code/description base. Its static loader
 * runs a query supplied by an entity type and fills in display text for each row.
 */
using System.Collections.Generic;
using Dorveren.MobileX.Common.Lib;
using SQLite;

namespace Dorveren.MobileX.Common
{
    public class CodeDescriptionEntity : CodeDescriptionEntityBase
    {
        public string Code2 { get; set; } = "";

        public string Code3 { get; set; } = "";

        public string Filter1 { get; set; }

        public string Filter2 { get; set; }
        public string Description2 { get; set; }
        
        /// <summary>
        /// Builds a composer named after T, then calls a query delegate held on a fresh T instance.
        /// A null filterCode selects the unfiltered query; any other value, even an empty string,
        /// selects the filtered one. Rows whose DisplayText the query already set keep it, and the
        /// rest get text composed from Code and Description.
        /// </summary>
        static public List<CodeDescriptionEntity> GetCodeDescriptions<T>(IDataConnection connection, ReadableIdentifierType readableIdentifierType = ReadableIdentifierType.Undefined, string filterCode = null) where T : CodeDescriptionEntityBase, new()
        {
            List<CodeDescriptionEntity> codeDescriptions;
            ReadableIndentifierComposer readableIndentifierComposer = new ReadableIndentifierComposer(typeof(T).Name, readableIdentifierType);
            var codeDescriptionT = new T();
            if (filterCode == null)
            {
                codeDescriptions = codeDescriptionT.CodeDescriptionQuery(connection, readableIndentifierComposer.ReadableIdentifierType);
            }
            else
            {
                codeDescriptions = codeDescriptionT.FilteredCodeDescriptionQuery(connection, readableIndentifierComposer.ReadableIdentifierType, filterCode);
            }
            foreach (var codeDescription in codeDescriptions)
            {
                if(codeDescription.DisplayText == null)
                    codeDescription.DisplayText = readableIndentifierComposer.Compose(codeDescription.Code, codeDescription.Description);
            }
            return codeDescriptions;
        }
    }
}
