/*
 * Holds an optional date range; either bound may be null.
 */
using System;

namespace Dorveren.MobileX.Common
{
	public class Period
	{
		public DateTime? StartDate { get; set; }
		public DateTime? EndDate { get; set; }
	}
}
