/*
 * Splits one input value into "username" and "phone" entries, fills whichever the text matches and
 * leaves the other empty.
 */
using System.Collections.Generic;

namespace SolnoRen.Utility
{
  public class UIHelper
  {
    public static Dictionary<string, string> GetUsernameAndPhoneValues(string usernamePhoneInputString)
    {
      Dictionary<string, string> dictNameToNumber = new Dictionary<string, string>();

      // The phone check runs first, so input it accepts is never stored as a username.
      if (PhoneHelper.IsValidPhoneNumber(usernamePhoneInputString) == true)
      {
        dictNameToNumber.Add("username", "");
        dictNameToNumber.Add("phone", PhoneHelper.GetCleanPhoneNumberString(usernamePhoneInputString));
      }
      else
      {
        dictNameToNumber.Add("username", usernamePhoneInputString);
        dictNameToNumber.Add("phone", "");
      }
      return dictNameToNumber;
    }
  }
}
