using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common.Entities;

namespace Dorveren.MobileX.Common.Lib
{
    /// <summary>
    /// The values last picked in the views, read once after login and written back with the
    /// settings. A value is kept under its view and key joined by a dot.
    /// </summary>
    public class LastSelectedValues
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, LastSelectedValue> _values = new Dictionary<string, LastSelectedValue>();

        public LastSelectedValues(IDataConnection connection)
        {
            foreach (var value in LastSelectedValue.ReadLastSelectedValues(connection).Where(x => x.Key != null))
            {
                _values[value.Key] = value;
            }
        }

        /// <summary>
        /// Never returns null: a value not stored yet is created empty and is stored by the next
        /// Write.
        /// </summary>
        public LastSelectedValue GetLastSelectedValue(string view, string key)
        {
            var valueKey = view + "." + key;
            lock (_lock)
            {
                LastSelectedValue value;
                if (!_values.TryGetValue(valueKey, out value))
                {
                    value = Model.New<LastSelectedValue>(x => x.Key = valueKey);
                    _values.Add(valueKey, value);
                }
                return value;
            }
        }

        public void Write(IDataConnection connection)
        {
            lock (_lock)
            {
                foreach (var value in _values.Values)
                {
                    value.Write(connection);
                }
            }
        }
    }
}
