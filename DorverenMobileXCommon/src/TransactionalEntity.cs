/*
 * Adds a primary key, object identity accessors and an up-sync pre-processing setting to an
 * updatable entity. New creates the entity in the New state and then fills in the key and any
 * logical keys.
 */
using Dorveren.MobileX.Common.Interfaces;
using SQLite;
using System.Diagnostics.CodeAnalysis;

namespace Dorveren.MobileX.Common
{
    [SuppressMessage("Sonar", "S1104: Fields should not have public accessibility.")]
    public abstract class TransactionalEntity : UpdatableEntity, IPrimaryKey
    {
        #region Methods
        public new static T New<T>(string pk, params string[] logicalKeys) where T : TransactionalEntity, new()
        {
            T entity = UpdatableEntity.New<T>();

            entity.Pk = pk;

            // An empty params call gives an empty array, so null appears only when null is passed
            // explicitly.
            if (logicalKeys != null)
            {
                entity.AddLogicKeys(logicalKeys);
            }

            return entity;
        }

        public abstract string Pk { get; set; }

        public abstract string GetObjectType();

        public abstract string GetObjectPk();

        public abstract string GetEntityKey();

        /// <summary>
        /// Kept in the property bag and excluded from the SQLite table by Ignore.
        /// </summary>
        [Ignore]
        public string UpSyncPreProcessingMethod
        {
            get
            {
                return GetValue<string>(GetPropertyName(() => UpSyncPreProcessingMethod));
            }

            set
            {
                SetValue(GetPropertyName(() => UpSyncPreProcessingMethod), value);
            }
        }
        #endregion
    }
}
