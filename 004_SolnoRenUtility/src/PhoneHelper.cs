using System;
using System.Text.RegularExpressions;
using System.Globalization;
using SolnoRen.Models;

namespace SolnoRen.Utility
{
    public class PhoneHelper
    {
        public static bool IsValidPhoneNumber(string inputNumber)
        {
            // Accepts only digits, '-', '~', parentheses, '+', '.' and whitespace. A null input
            // throws here.
            return Regex.IsMatch(inputNumber, @"^[0-9-~\(\)\+\.\s]+$");
        }

        /// <summary>
        /// Returns only the digits, normalised against the country in the current culture. Returns
        /// "" for empty or invalid input.
        /// </summary>
        public static string GetCleanPhoneNumberString(string inputNumber)
        {
            if ((string.IsNullOrEmpty(inputNumber))||(!PhoneHelper.IsValidPhoneNumber(inputNumber)))
            {
                return "";
            }

            // strip everything except numbers, removing any non-numeric characters is the start point
            string returnString = Regex.Replace(inputNumber, "[^0-9]", "");

            
            
            // if we have the  phone number prefixes for the current culture, strip it off
            CultureInfo currentCultureInfo = CultureInfo.CurrentCulture;
            if (returnString.Length > 0 && currentCultureInfo != null && !string.IsNullOrEmpty(currentCultureInfo.Name) && currentCultureInfo.Name.Length >= 2)
            {
                // The country is taken from the last two letters of the culture name, so "en-US"
                // gives "US".
                string countryCode = currentCultureInfo.Name.Substring(currentCultureInfo.Name.Length-2, 2);
                CountryModel countryModel = CountryHelper.GetCountryModelByCode(countryCode);
                if (countryModel != null)
                {
                    // check to see if the first characters are a phone IDD string
                    if (returnString.StartsWith(countryModel.PhoneIdd))
                    {
                        returnString = returnString.Substring(countryModel.PhoneIdd.Length); // phone number begins with phone IDD string
                    }
                    // check to see if the first characters are the country code
                    else if (!returnString.StartsWith(countryModel.PhoneCode))
                    {
                        returnString = countryModel.PhoneCode + returnString; // phone number doesn't begin with phone country code, so append it
                    }
                }
            }

            return returnString;
        }
    }
}
