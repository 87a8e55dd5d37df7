/*
 * MDM values handed to MDMProcessor, which ignores them until Read is true; null flags mean unset.
 */
using System.Collections.Generic;
using Dorveren.MobileX.Common.Entities;

namespace Dorveren.MobileX.Common
{
	public class MDMSettings
	{
		public bool? AllowCustomServerList;
		public bool? ForcePasscode;
		public bool Read = false;
		public List<ManagedServer> ManagedServersList = new List<ManagedServer>();
	}
}
