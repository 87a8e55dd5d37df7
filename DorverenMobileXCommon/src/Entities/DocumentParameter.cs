/*
 * Records upload and download permission flags for a business object type, held as text in a
 * column named BusinessObjectType. Every property reads and writes through the base entity's value
 * store, and Write stamps RecordDate before handing the object to the connection.
 */
using Dorveren.MobileX.Common.Sync;
using SQLite;
using System;

namespace Dorveren.MobileX.Common.Entities
{
    /// <summary>
    /// Document permission row whose BusinessObjectTypeString property maps onto the
    /// BusinessObjectType value name.
    /// </summary>
    public class DocumentParameter : Entity
    {
        [PrimaryKey, AutoIncrement]
        public override int? Id
        {
            get { return GetValue<int?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The Column attribute and the explicit key passed to GetValue and SetValue must name the
        /// same BusinessObjectType, so the mapped column and the stored value stay in step; the
        /// column is declared with a 40-character limit.
        /// </summary>
        [Column("BusinessObjectType"), MaxLength(40)]
        public String BusinessObjectTypeString
        {
            get { return GetValue<String>("BusinessObjectType"); }
            set { SetValue("BusinessObjectType", value); }
        }
        
        public Boolean CanUpload
        {
            get { return GetValue<Boolean>(); }
            set { SetValue(value); }
        }
        
        public Boolean CanDownload
        {
            get { return GetValue<Boolean>(); }
            set { SetValue(value); }
        }
        
        public DateTime? RecordDate
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        #region Methods

        public Int32? Write(IDataConnection connection)
        {
            // Each write refreshes RecordDate to the current UTC time and returns the Id.
            this.RecordDate = DateTimeUtils.GetUtcNow();
            connection.WriteObject(this);
            return this.Id;
        }

        #endregion
    }
}
