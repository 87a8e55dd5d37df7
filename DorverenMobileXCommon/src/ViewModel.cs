/*
 * Base view model for a tree of parent and root view models. Edit permission is inherited down the
 * tree and gates permission to create.
 */
using System;

namespace Dorveren.MobileX.Common
{
    public abstract class ViewModel : Model, IViewModel, IDisposable
    {
        public const string ENTITY_LABEL_PREFIX = "EntityName";

        public IViewModel Parent { get; set; }

        public IViewModel RootParent { get; set; }

        public IViewModel Controller { get; set; }

        private Nullable<bool> _isChangingAllowed;

        /// <summary>
        /// Used together with the UserSecurity.CanChangeField method to control the immutable elements
        /// </summary>
        public virtual bool IsChangingAllowed
        {
            // Resolution order is the view model's own explicit value, then Parent, then
            // RootParent (consulted only when Parent is null), and finally true.
            get
            {
                Nullable<bool> isChangingAllowed = null;

                if (_isChangingAllowed.HasValue)
                {
                    isChangingAllowed = _isChangingAllowed;
                }
                else if (Parent != null)
                {
                    isChangingAllowed = Parent.IsChangingAllowed;
                }
                else if (RootParent != null)
                {
                    isChangingAllowed = RootParent.IsChangingAllowed;
                }

                return isChangingAllowed ?? true;
            }
            set
            {
                // Comparing against the nullable means the first assignment always stores a value
                // and raises the change, even when the value is true.
                if (!value.Equals(_isChangingAllowed))
                {
                    _isChangingAllowed = value;
                    RaisePropertyChanged(() => IsChangingAllowed);
                }
            }
        }

        public bool IsCreateAllowed
        {
            get
            {
                // Creating is never allowed when changing is not. Otherwise a stored flag decides,
                // with true as the default. Example: changing allowed and stored false gives
                // false.
                var creationAllowed = IsChangingAllowed;

                if (creationAllowed && HasValue(GetPropertyName(() => IsCreateAllowed)))
                {
                    creationAllowed = GetValue<bool>(GetPropertyName(() => IsCreateAllowed));
                }

                return creationAllowed;
            }
            set
            {
                SetNewValue(value, GetPropertyName(() => IsCreateAllowed));
            }
        }

        public void SetIsChangingAllowed(bool isChangingAllowed = true)
        {
            IsChangingAllowed = isChangingAllowed;
        }

        public abstract void Dispose();

        /// <summary>
        /// Used to make sure that the validators are rerun.
        /// It should be implemented by derived classes.
        /// </summary>
        public virtual INotifyValidationErrorInfo GetValidatorObject()
        {
            // The base returns null, meaning there is no validator object.
            return null;
        }
    }
}
