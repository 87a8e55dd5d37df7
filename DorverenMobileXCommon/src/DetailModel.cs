using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Dorveren.MobileX.Common
{
    /// <summary>
    /// Keeps validation errors per property name for INotifyDataErrorInfo binding.
    /// </summary>
    public abstract class DetailModel : Model, INotifyDataErrorInfo
    {
        private Dictionary<string, List<ErrorMessage>> _errorMessages = new Dictionary<string, List<ErrorMessage>>();
        
        /// <summary>
        /// Whether there are any errors associated with the model.
        /// </summary>
        /// <value><c>true</c> if has errors; otherwise, <c>false</c>.</value>
        public bool HasErrors
        {
            get
            {
                // Counts only properties whose error list is not empty.
                return _errorMessages.Values.Any(list => list != null && list.Count > 0);
            }
        }

        /// <summary>
        /// Occurs when the validation errors have changed for a property or for the entire entity.
        /// </summary>
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        // The parent ViewModel class of this DetailModel
        public virtual ViewModel Parent { get; set; }

        // Add an error that will replace any errors previously added (only one error per propetyName)
        public void SetError(ErrorMessage errorMessage, [CallerMemberName] string propertyName = "")
        {
            if (!_errorMessages.ContainsKey(propertyName))
            {
                _errorMessages.Add(propertyName, new List<ErrorMessage> {errorMessage});
            }
            else
            {
                _errorMessages[propertyName].Clear();
                _errorMessages[propertyName].Add(errorMessage);
            }

            NotifyErrorsChanged(propertyName);
        }

        // Add an error while leaving any previous errors in place (they are stacked)
        public void AddError(ErrorMessage errorMessage, [CallerMemberName] string propertyName = "")
        {
            if (!_errorMessages.ContainsKey(propertyName))
            {
                _errorMessages.Add(propertyName, new List<ErrorMessage> { errorMessage });
            }
            else
            {
                _errorMessages[propertyName].Add(errorMessage);
            }

            NotifyErrorsChanged(propertyName);
        }

        /// <summary>
        /// Replaces the dictionary by reference and raises no ErrorsChanged; later
        /// SetError/AddError calls change the caller's dictionary.
        /// </summary>
        public void SetErrors(Dictionary<string, List<ErrorMessage>> errorMessages)
        {
            _errorMessages = errorMessages;
        }

        /// <summary>
        /// Without an argument, the caller's member name is used, so clearing everything needs an
        /// explicit empty or blank name. A named property keeps its key with an empty list. Both
        /// paths raise ErrorsChanged.
        /// </summary>
        public void ClearErrors([CallerMemberName] string propertyName = "")
        {
            if (string.IsNullOrWhiteSpace(propertyName))
            {
                var keys = new List<string>(_errorMessages.Keys);
                _errorMessages.Clear();
                foreach (var key in keys)
                {
                    NotifyErrorsChanged(key);
                }
                return;
            }

            if (_errorMessages.ContainsKey(propertyName))
            {
                _errorMessages[propertyName].Clear();
                NotifyErrorsChanged(propertyName);
            }
        }

        // this is the ViewModel property data binding
        public virtual IEnumerable GetErrors([CallerMemberName] string propertyName = "")
        {
            IEnumerable returnVal = null;

            if (_errorMessages.ContainsKey(propertyName))
            {
                returnVal = _errorMessages[propertyName];
            }

            return returnVal;
        }

        public abstract void Dispose();
    }
}
