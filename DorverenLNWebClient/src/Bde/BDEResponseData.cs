/*
 * Holds one parsed response: its control, data and information areas, plus an optional error
 * result.
 */
using System;
using System.Collections.Generic;

namespace Dorveren.LN.WebClient.Bde {
    public class BDEResponseData<T> {
        public Boolean IsSuccess {
            get {
                // Success means only that no error result was set.
                return ErrorResult == null;
            }
        }

        public ControlArea ControlArea { get; set; }

        public List<T> DataArea { get; set; }

        /// <summary>
        /// Returns the first data item, or default(T) when DataArea is null or empty.
        /// </summary>
        public T BdeModel
        {
            get
            {
                if (DataArea != null && DataArea.Count > 0)
                    return DataArea[0];
                return default(T);

            }
        }
        
        public InformationArea InformationArea { get; set; }

        public ResultMessage ErrorResult { get; set; }
    }
}
