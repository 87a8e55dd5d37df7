/*
 * Builds a simple device id of the form "name:id" from the machine name and machine id. Both come
 * from the ICommonPlatform resolved from TinyIoC's current container on each call.
 */
using TinyIoC;

using Dorveren.MobileX.Common.Interfaces;

namespace Dorveren.MobileX.Common
{
	public static class SystemInformation
	{
		public static string GetSimpleDeviceId()
		{
			return $"{GetMachineName()}:{GetMachineId()}";
		}

		public static string GetMachineName()
		{
			return TinyIoCContainer.Current.Resolve<ICommonPlatform>().GetMachineName();
		}

		private static string GetMachineId()
		{
			return TinyIoCContainer.Current.Resolve<ICommonPlatform>().GetMachineId();
		}
	}
}
