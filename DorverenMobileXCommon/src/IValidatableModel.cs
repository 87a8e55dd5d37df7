/*
 * Model contract that joins a string primary key, a property bag and validation errors, and adds
 * LocalChangeTime and UpdateOriginalValues. It lists INotifyDataErrorInfo both directly and
 * through INotifyValidationErrorInfo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dorveren.MobileX.Common
{
    public interface IValidatableModel : Interfaces.IPrimaryKey, IPropertyBagContainer,
        INotifyValidationErrorInfo, INotifyDataErrorInfo
    {
        new event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        void UpdateOriginalValues();

        new IEnumerable GetErrors([CallerMemberName] string propertyName = "");
        
        DateTime? LocalChangeTime { get; set; }

        new bool HasErrors { get; }
        
        /// <summary>
        /// Unlike the base SetError, propertyName here defaults to the caller's member name, so a
        /// property setter can call SetError(message) alone.
        /// </summary>
        void SetError(ErrorMessage errorMessage, [CallerMemberName] string propertyName = "");

        /// <summary>
        /// These overloads take a message name and zero to three replacement values instead of an
        /// ErrorMessage.
        /// </summary>
        void AddError(string propertyName, string errorMessageName);

        void AddError(string propertyName, string errorMessageName, object replacement1);

        void AddError(string propertyName, string errorMessageName, object replacement1, object replacement2);

        void AddError(string propertyName, string errorMessageName, object replacement1, object replacement2, object replacement3);

        void AddError(ErrorMessage errorMessage, [CallerMemberName] string propertyName = "");

        void SetErrors(Dictionary<string, List<ErrorMessage>> errorMessages);

        void ClearErrors(string propertyName="");

        void NotifyErrorsChanged(string propertyName);
    }
}
