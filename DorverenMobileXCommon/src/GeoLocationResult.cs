using System;

using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.Common
{
#pragma warning disable CA1819 // Properties should not return arrays
#pragma warning disable CA2225 // Operator overloads have named alternates


    /// <summary>
    ///     Class handling the result of a geo location request as a return value of <see cref="ICommonPlatform.GetCurrentGeoLocation"/>.
    /// </summary>
    public class GeoLocationResult
	{
		#region Public properties

		/// <summary>
		///     Indicates wether the GPS request was successful or had any errors.
		/// </summary>
		public bool Success { get; set; }

		/// <summary>
		///     Latitude information of current position.
		/// </summary>
		public double Latitude { get; set; }

		/// <summary>
		///     Longitude information of current position.
		/// </summary>
		public double Longitude { get; set; }

		/// <summary>
		///     Time when the GPS signal was read.
		/// </summary>
		public DateTime Time { get; set; }

		/// <summary>
		///     The type of the error.
		/// </summary>
		public GeoLocationError ErrorType { get; set; }

		#endregion

		#region Public methods

		/// <summary>
		///     Gets the error message of a failed location request, or an empty string.
		/// </summary>
		/// <returns></returns>
		public string GetErrorMessage()
		{
			// A successful request, or an error type without a label, gives an empty string.
			if(!Success)
			{
				switch(ErrorType)
				{
					case GeoLocationError.NotEstablished:
						return CommonAppCore.LabelDictionary["LocationNotEstablished"].LabelText;
					case GeoLocationError.DisabledUnsupported:
						return CommonAppCore.LabelDictionary["LocationServiceDisabledUnsupported"].LabelText;
				}
			}

			return string.Empty;
		}

		#endregion
	}
}
