using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
	public class AddSerialNumberModel : SerializedItemModel
	{
		public void Initialize(string itemCode, string description, string businessPartnerCode, string locationAddress)
		{
			// Marked for insert as an active service item owned by the given business partner. It
			// is marked New last, so the values set here count as changes to insert.
			ItemCode = itemCode;
			Description = description;
			Status = SerializedItemStatus.Actv;
			IsServiceItem = true;
			OwnerCode = businessPartnerCode;

			// The location address is stored only when this feature is active; otherwise it is
			// left as it was.
			if (FeatureActive.Instance.IsActive("CreateSerialWithLocationAddress"))
			{
				LocationAddressCode = locationAddress;
			}
			this.EntityState = EntityState.New;
		}
	}
}
