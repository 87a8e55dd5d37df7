/*
 * Pairs a string key with a typed value.
 */
namespace Dorveren.MobileX.Common
{
    public class ValidationParameter<T>
    {
        public ValidationParameter(string key, T value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; }

        public T Value { get; set; }
    }
}
