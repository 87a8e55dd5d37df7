/*
 * Holds a validation outcome: a summary Message, an ExtendedMessage and a list of error strings,
 * with HasErrors derived from Message and Errors.
 */
using System;
using System.Collections.Generic;

namespace Dorveren.MobileX.Common
{
    public class ValidationResult
    {
        public ValidationResult ()
        {
            Errors = new List<string>();
        }

        public bool HasErrors
        {
            get
            {
                bool hasErrors = false;
                // ExtendedMessage never counts toward HasErrors, a whitespace-only Message doesn't
                // either, and a null Errors list is tolerated.
                if ((!String.IsNullOrWhiteSpace(Message)) ||
                    ((Errors != null) && (Errors.Count > 0)))
                {
                    hasErrors = true;
                }
                return hasErrors;
            }
        }

        public string Message { get; set; }

        public string ExtendedMessage { get; set; }

        public List<string> Errors { get; set; }

    }
}
