/*
 * Typed view of JobResult: Value reads and writes the base object slot with a cast, and
 * AdditionalData gives each result a bag of extra named values.
 */
using System.Collections.Generic;

namespace Dorveren.MobileX.Common
{
    public class JobResult<T> : JobResult
    {
        public JobResult()
        {
            Value = default(T);
            AdditionalData = new Dictionary<string, object>();
        }

        public JobResult(T value)
            : this()
        {
            Value = value;
        }

        public new T Value
        {
            get
            {
                // Throws InvalidCastException if the base slot holds a value of another type.
                return (T)base.Value;
            }
            set
            {
                base.Value = value;
            }
        }

        public Dictionary<string, object> AdditionalData { get; set; }
    }
}
