using System;
using System.Collections.Generic;

namespace Dorveren.MobileX.Common.Migration
{
    /// <summary>
    /// Indicates the result of a migration step
    /// </summary>
    public class MigrationStepResult
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public MigrationStepResult()
        {
            _succes = true;
            _informationLines = new List<string>();
        }

        /// <summary>
        /// Determs if actual migration action was successful or not
        /// </summary>
        public bool IsSuccess
        {
            get
            {
                return _succes;
            }
            // The value is sticky: once false it cannot become true again, so merging results
            // keeps the first failure.
            set
            {
                // Only store first failure
                if (_succes == true && value == false)
                {
                    _succes = false;
                }
            }
        }

        /// <summary>
        /// Used for informational purposes on migration step
        /// </summary>
        public String Information
        {
            get
            {
                // Lines are joined with a space and a newline; with no lines the result is the
                // empty string.
                string totalInformation = "";

                foreach ( string informationLine in _informationLines )
                {
                    if ( String.IsNullOrEmpty(totalInformation) )
                    {
                        totalInformation = informationLine;
                    }
                    else
                    {
                        totalInformation = totalInformation + " " + Environment.NewLine + informationLine; 
                    }
                }
                return totalInformation;
            }
            set
            {
                // The setter appends a line instead of replacing; setting null adds a null entry.
                _informationLines.Add(value);
            }
        }

        /// <summary>
        /// Update this migration step result with new migration step result
        /// </summary>
        /// <param name="result"></param>
        public void Update(MigrationStepResult result)
        {
            if ( result.IsSuccess == false )
            {
                this.IsSuccess = false;
            }
            if ( result._informationLines.Count > 0 )
            {
                this._informationLines.AddRange( result._informationLines );
            }
        }

        private bool _succes;
        private List<string> _informationLines;
    }
}
