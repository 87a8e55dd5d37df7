/*
 * Persists a text credential value for each Username and Key pair in TextValue. The properties
 * store through the Entity base helpers, and the class has no query methods of its own.
 */
using SQLite;

namespace Dorveren.MobileX.Common.Entities
{
    public class Credential : Entity
    {
        [PrimaryKey, AutoIncrement]
        public override int? Id { get; set; }
        public string Username
        {
            get { return (GetValue<string>()); }
            set { SetValue(value); }
        }
        public string Key
        {
            get { return (GetValue<string>()); }
            set { SetValue(value); }
        }
        public string TextValue
        {
            get { return (GetValue<string>()); }
            set { SetValue(value); }
        }
    }
}
