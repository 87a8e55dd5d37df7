/*
 * Checks a password against a minimum length and optional digit and mixed-case rules, in that
 * order, and fails at the first rule broken; a null password always fails.
 */
using System.Text.RegularExpressions;

namespace Dorveren.MobileX.Common
{
	public class PasswordChecker
	{
		public static bool IsPasswordAccepted(string password, int minimumLenght = 4, bool mustContainDigit = false, bool MustContainUpperAndLowerChar = false)
		{
			var retVal = true;
			if (password == null)
			{
				retVal = false;
			}
			else if (password.Length < minimumLenght)
			{
				retVal = false;
			}
			else if (mustContainDigit == true && !Regex.IsMatch(password, @"[0-9]+(\.[0-9][0-9]?)?", RegexOptions.ECMAScript))
			{
				// The digit pattern matches whenever any ASCII digit occurs; its optional decimal
				// part never changes the outcome.
				retVal = false;
			}
			else if (MustContainUpperAndLowerChar == true && !Regex.IsMatch(password, @"^(?=.*[a-z])(?=.*[A-Z]).+$", RegexOptions.ECMAScript))
			{
				retVal = false;
			}
			return retVal;
		}
	}
}
