/*
 * Entity that tracks a sync lifecycle: a State enum, an up-sync queue id and a semicolon-separated
 * list of dirty field names, all stored in the property bag. The factories create entities in the
 * New state. Fields can be removed from the dirty list or reset entirely.
 */
using System;
using System.Linq;
using SQLite;
using System.Diagnostics.CodeAnalysis;

namespace Dorveren.MobileX.Common
{
    [SuppressMessage("Sonar", "S1072: Throw an exception when this numeric literal 109 is exceeded.")]
    public abstract class UpdatableEntity : Entity
    {
        public event EventHandler EntityMustUpdate;

        public UpdatableEntity()
            : base()
        { }

        public new static T New<T>() where T : UpdatableEntity, new()
        {
            T entity = Entity.New<T>();
            entity.State = UpdatableEntityState.New;
            return entity;
        }

        /// <summary>
        /// State is assigned after FillWithDirtyInfo, so the entity ends up New whatever the fill
        /// wrote.
        /// </summary>
        public new static T New<T>(IPropertyBagContainer propertyBagContainer) where T : UpdatableEntity, new()
        {
            T entity = Entity.New<T>();
            entity.FillWithDirtyInfo(propertyBagContainer);
            entity.State = UpdatableEntityState.New;
            return entity;
        }

        #region Public Fields

        /// <summary>
        /// Persisted form of State. It is stored under the same bag key as State, so SQLite saves
        /// the enum as a string column named State.
        /// </summary>
        [Column("State")]
        [MaxLength(10)]
        public string StateString
        {
            get
            {
                return GetValue<string>(GetPropertyName(() => State));
            }

            set
            {
                SetValue(GetPropertyName(() => State), value);
            }
        }

        [Ignore]
        public UpdatableEntityState State
        {
            get
            {
                return GetEnum<UpdatableEntityState>(GetPropertyName(() => State));
            }
            set
            {
                SetEnum(GetPropertyName(() => State), value, false);
            }
        }

        public int? UpSyncQueueId
        {
            get
            {
                return GetValue<int?>(GetPropertyName(() => UpSyncQueueId));
            }

            set
            {
                SetValue(GetPropertyName(() => UpSyncQueueId), value);
            }
        }

        public string DirtyFields
        {
            get
            {
                return GetValue<string>(GetPropertyName(() => DirtyFields));
            }

            set
            {
                SetValue(GetPropertyName(() => DirtyFields), value);
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Example: "A;B;C" with "B" removed gives "A;C". List.Remove drops only the first
        /// occurrence, and names that are not in the list are ignored.
        /// </summary>
        public void RemoveDirtyFields(params string[] fieldsToRemove)
        {
            var dirtyFields = DirtyFields.Split(';').ToList();
            foreach (var fieldName in fieldsToRemove)
            {
                dirtyFields.Remove(fieldName);
            }
            DirtyFields = string.Join(";", dirtyFields);
        }

        /// <summary>
        /// Removes the names from the dirty list and then deletes their entries from the property
        /// bag.
        /// </summary>
        public void ResetFields(params string[] fieldsToReset)
        {
            RemoveDirtyFields(fieldsToReset);
            foreach (var field in fieldsToReset)
            {
                PropertyBag.Delete(field);
            }
        }

        #endregion

        protected void RaiseEntityMustUpdate(object sender, EventArgs e)
        {
            // The null check avoids an exception when there are no subscribers. The caller's
            // sender is passed through unchanged.
            if (EntityMustUpdate != null)
            {
                EntityMustUpdate(sender, e);
            }
        }
    }
}
