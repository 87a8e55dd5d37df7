/*
 * Model that carries a string primary key.
 */
namespace Dorveren.MobileX.Common
{
    public class TransactionalModel : Model
    {
        public string Pk { get; set; }
    }
}
