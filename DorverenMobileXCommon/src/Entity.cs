using Dorveren.MobileX.Common.Entities;

namespace Dorveren.MobileX.Common
{
    public abstract class Entity : Model, IEntity
    {
        private const string PRIMARY_KEY_SEPARATOR_KEY = "PrimaryKeySeparator";

        public abstract int? Id { get; set; }

        public static T New<T>() where T : Entity, new()
        {
            T entityT = Model.New<T>();
            entityT.EntityState = EntityState.New;
            return entityT;
        }

        /// <summary>
        /// Sets Id and passes logical keys on; a null keys array is skipped.
        /// </summary>
        public static T New<T>(int? id, params string[] logicalKeys) where T : Entity, new()
        {
            T entityT = New<T>();
            entityT.Id = id;
            if(logicalKeys != null)
                entityT.AddLogicKeys(logicalKeys);
            return entityT;
        }

        public static void TableMaintenance(IDataConnection connection)
        {
        }
        
        // Initializes Primary Key separator to its current value. Prior to this call, the separator is 
        // set to 0x01. This should be called at the beginning of migration, to ensure that any primary keys
        // created are with the correct separator. Note that usually DataConnection.Open() will take care
        // of this.
        public static void InitializePrimaryKeySeparator(IDataConnection dataConnection)
        {
            DatabaseInfo dbInfo = DatabaseInfo.Read(dataConnection, PRIMARY_KEY_SEPARATOR_KEY);
            if (dbInfo != null && !string.IsNullOrEmpty(dbInfo.TextValue))
            {
                // Only the first character of the stored value is used.
                PKS = dbInfo.TextValue[0];
            }
            else
            {
                // No row or an empty value means the 0x01 default.
                if(PKS != 0x01)
                    PKS = (char) 0x01;
            }
        }

        // Sets the char used in key values to the requested char, overriding the default of 0x01.
        // Supply 0x01 to avoid using the database entry.
        public static void SetPrimaryKeySeparator(IDataConnection dataConnection, char separator)
        {
            DatabaseInfo dbInfo = DatabaseInfo.Read(dataConnection, PRIMARY_KEY_SEPARATOR_KEY);
            if (dbInfo == null)
            {
                dbInfo = new DatabaseInfo(){Key = PRIMARY_KEY_SEPARATOR_KEY, TextValue = separator.ToString()};
                dbInfo.Insert(dataConnection);
            }
            else
            {
                // 0x01 is stored by deleting the row, so the default needs no entry. With no
                // existing row, any separator, 0x01 too, is inserted.
                if (separator == 0x01)
                {
                    dbInfo.Delete(dataConnection);
                }
                else
                {
                    dbInfo.TextValue = separator.ToString();
                    dbInfo.Write(dataConnection);
                }
            }
            
            // Re-reads the database so PKS matches what was stored.
            InitializePrimaryKeySeparator(dataConnection);
        }

        // default primary key separator
        public static char PKS = (char) 0x01;
    }
}
