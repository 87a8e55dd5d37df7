/*
 * Extends INotifyDataErrorInfo with ErrorMessages, a map from property name to a list of
 * ErrorMessage, plus methods that set, add, replace or clear entries. The redeclared members use
 * new, so one public implementation satisfies both interfaces.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dorveren.MobileX.Common
{
    public interface INotifyValidationErrorInfo : INotifyDataErrorInfo
    {
        new event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// If propertyName is omitted, the compiler passes the calling member's name.
        /// </summary>
        new IEnumerable GetErrors([CallerMemberName] string propertyName = "");

        new bool HasErrors { get; }

        Dictionary<string, List<ErrorMessage>> ErrorMessages { get; set; }

        void SetError(ErrorMessage errorMessage, string propertyName = "");

        void AddError(ErrorMessage errorMessage, string propertyName = "");
        
        void SetErrors(Dictionary<string, List<ErrorMessage>> errorMessages);
        
        void ClearErrors(string propertyName="");

        void RaiseErrorsChanged(string propertyName);
    }
}
