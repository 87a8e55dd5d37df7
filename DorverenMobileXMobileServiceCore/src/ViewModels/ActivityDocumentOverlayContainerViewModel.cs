/*
 * Holds an inspection's identifier and whether that inspection instance is local. Initialize sets
 * both values together as bindable properties through SetNewValue, and Dispose only defers to the
 * base class.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class ActivityDocumentOverlayContainerViewModel : GeneralViewModel
    {
        public ActivityDocumentOverlayContainerViewModel()
        {
        }

		public void Initialize(string inspectionGuid, bool isLocalInspectionInstance)
		{
			InspectionGuid = inspectionGuid;
			IsLocalInspectionInstance = isLocalInspectionInstance;
		}

		public override void Dispose()
		{
			base.Dispose();
		}

		public string InspectionGuid {
			get { return GetValue<string>();}
			set { SetNewValue<string>(value); }
		}

		public bool IsLocalInspectionInstance {
			get { return GetValue<bool>();}
			set { SetNewValue<bool>(value); }
		}


    }
}
