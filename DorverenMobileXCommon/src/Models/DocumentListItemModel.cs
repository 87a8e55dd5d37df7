/*
 * Holds one document list row, adding a state modification date, a display form of that date and a
 * unique filename to the document metadata. All three are kept in the base class's named value
 * store through GetValue and SetValue. The display date reads and writes the same stored field as
 * DocumentStateLastModificationDate, so the two never drift apart.
 */
using System;
using System.Collections.Generic;
using Dorveren.MobileX.Common.Entities;

namespace Dorveren.MobileX.Common.Models
{
    public class DocumentListItemModel : DocumentMetaDataModel
    {
        #region Variable Fields and Display Fields

        public DateTime? DocumentStateLastModificationDate
        {
            get
            {
                return GetValue<DateTime?>(nameof(DocumentStateLastModificationDate));
            }
            set
            {
                SetValue(nameof(DocumentStateLastModificationDate), value);
            }
        }
        /// <summary>
        /// Converts the stored value with GetDisplayDateTime when read, and stores a set value back
        /// as UTC through SetUtcDateTime.
        /// </summary>
        public DateTime? DocumentStateLastModificationDisplayDate
        {
            get
            {
                return GetDisplayDateTime(nameof(DocumentStateLastModificationDate));
            }
            set
            {
                SetUtcDateTime(nameof(DocumentStateLastModificationDate), value);
            }
        }
        public String UniqueFilename
        {
            get
            {
                return GetValue<string>(nameof(UniqueFilename));
            }
            set
            {
                SetValue(nameof(UniqueFilename), value);
            }
        }
        #endregion

        public static List<DocumentListItemModel> GetDocumentMetaData()
        {
            // Builds nothing from stored data and always returns a new empty list.
            return new List<DocumentListItemModel>();
        }
    }
}
