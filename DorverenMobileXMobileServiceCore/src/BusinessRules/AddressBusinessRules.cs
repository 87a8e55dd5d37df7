using System;
using System.Linq;
using System.Text;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using static Dorveren.MobileX.MobileService.Core.Entities.Visit;
using Dorveren.MobileX.MobileService.Core.Models;

// ReSharper disable once CheckNamespace
namespace Dorveren.MobileX.MobileService.Core.BusinessRules
{
    public static class AddressBusinessRules
    {
        /// <summary>
        /// Method puts all formattedAddressLines together in one and separates these usign \n.
        /// </summary>
        /// <param name= addressName>name which might be the same as formattedAddressLine01</param>
        /// <param name= formattedAddressLines> all lines that are part of the address</param>
        /// <param name= separator> by default newline is used, but can be overwritten as parameter</param>
        /// <returns>new fully completed formattedAddressLine string</returns>
        public static string CompleteFormattedAddressLine(string addressName,
                                                  string formattedAddressLine01,
                                                  string formattedAddressLine02,
                                                  string formattedAddressLine03,
                                                  string formattedAddressLine04,
                                                  string formattedAddressLine05,
                                                  string formattedAddressLine06,
                                                  string formattedAddressLine07,
                                                  string formattedAddressLine08,
                                                  string formattedAddressLine09,
                                                  string formattedAddressLine10,
                                                  string separator = null)
        {
            StringBuilder completeFormattedAddress = new StringBuilder();

            // Only null falls back to Environment.NewLine; an explicit empty string is kept, so
            // the lines are then glued together with nothing between them.
            var lineSeparator = separator == null ? Environment.NewLine : separator;

            if (!string.IsNullOrEmpty(formattedAddressLine01) && !string.IsNullOrEmpty(addressName) && formattedAddressLine01 != addressName)
            {
                completeFormattedAddress.Append(string.IsNullOrEmpty(formattedAddressLine01) ? "" :
                                               (completeFormattedAddress.Length > 0 ? lineSeparator : "") + formattedAddressLine01);
            }

            // For every later line, the separator is added only when the builder already holds
            // text. The result therefore never starts with a separator, and a skipped line never
            // causes a doubled one. Example: line01 equals the name, line02 "A", line03 null and
            // line04 "B" give "A" + separator + "B".
            completeFormattedAddress.Append(string.IsNullOrEmpty(formattedAddressLine02) ? "" :
                                              (completeFormattedAddress.Length > 0 ? lineSeparator : "") + formattedAddressLine02);

            completeFormattedAddress.Append(string.IsNullOrEmpty(formattedAddressLine03) ? "" :
                                              (completeFormattedAddress.Length > 0 ? lineSeparator : "") + formattedAddressLine03);

            completeFormattedAddress.Append(string.IsNullOrEmpty(formattedAddressLine04) ? "" :
                                              (completeFormattedAddress.Length > 0 ? lineSeparator : "") + formattedAddressLine04);

            completeFormattedAddress.Append(string.IsNullOrEmpty(formattedAddressLine05) ? "" :
                                              (completeFormattedAddress.Length > 0 ? lineSeparator : "") + formattedAddressLine05);

            completeFormattedAddress.Append(string.IsNullOrEmpty(formattedAddressLine06) ? "" :
                                              (completeFormattedAddress.Length > 0 ? lineSeparator : "") + formattedAddressLine06);

            completeFormattedAddress.Append(string.IsNullOrEmpty(formattedAddressLine07) ? "" :
                                              (completeFormattedAddress.Length > 0 ? lineSeparator : "") + formattedAddressLine07);

            completeFormattedAddress.Append(string.IsNullOrEmpty(formattedAddressLine08) ? "" :
                                              (completeFormattedAddress.Length > 0 ? lineSeparator : "") + formattedAddressLine08);

            completeFormattedAddress.Append(string.IsNullOrEmpty(formattedAddressLine09) ? "" :
                                              (completeFormattedAddress.Length > 0 ? lineSeparator : "") + formattedAddressLine09);

            completeFormattedAddress.Append(string.IsNullOrEmpty(formattedAddressLine10) ? "" :
                                              (completeFormattedAddress.Length > 0 ? lineSeparator : "") + formattedAddressLine10);

            // When every line is skipped, the result is an empty string, never null.
            return completeFormattedAddress.ToString();
        }
    }
}
