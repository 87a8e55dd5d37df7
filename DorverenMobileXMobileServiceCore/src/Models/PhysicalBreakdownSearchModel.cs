/*
 * Holds physical breakdown search input: an item code, a serial number and two flags, each stored
 * by name through the base Model's GetValue and SetValue or SetNewValue. This type only stores
 * these values and does not run any search itself.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class PhysicalBreakdownSearchModel : Model
    {
        public string Item
        {
            get { return GetValue<string>("Item"); }
            set { SetNewValue(value, "Item"); }
        }

        public string SerialNumber
        {
            get { return GetValue<string>("SerialNumber"); }
            set { SetNewValue(value, "SerialNumber"); }
        }

        public bool IsSerialized
        {
            get { return GetValue<bool>("IsSerialized"); }
            set { SetValue<bool>("IsSerialized", value); }
        }

        public bool IsItemlessSerial
        {
            get { return GetValue<bool>("IsItemlessSerial"); }
            set { SetValue<bool>("IsItemlessSerial", value); }
        }
    }
}
