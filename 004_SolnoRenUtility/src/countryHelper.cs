/*
 * Keeps a fixed table of countries keyed by two-letter code, each with its dialing code and
 * international prefix, and looks entries up by code. The table is built on the first lookup and
 * kept in a static field for later calls. PhoneHelper passes the last two letters of the current
 * culture name, so "en-GB" looks up "GB".
 */
using System.Collections.Generic;
using SolnoRen.Models;

namespace SolnoRen.Utility
{
    public class CountryHelper
    {
        /// <summary>
        /// Null until the first lookup fills it; because the field is public, other code could
        /// replace it, and LoadCountries would then keep the replacement.
        /// </summary>
        public static Dictionary<string, CountryModel> _allCountries = null;

        private static void LoadCountries()
        {
            // The null check makes loading happen once; later calls return at once.
            if (_allCountries == null)
            {
                // Add throws on a repeated key, so a duplicate entry here would make the first
                // lookup throw.
                _allCountries = new Dictionary<string, CountryModel>();
                _allCountries.Add("AU", new CountryModel() { Code = "AU", Name = "Australia", PhoneCode = "61", PhoneIdd = "0011" });
                _allCountries.Add("AT", new CountryModel() { Code = "AT", Name = "Austria", PhoneCode = "43", PhoneIdd = "00" });
                _allCountries.Add("BE", new CountryModel() { Code = "BE", Name = "Belgium", PhoneCode = "32", PhoneIdd = "00" });
                // Canada and the USA share dialing code 1 and prefix 011, so numbers from either
                // culture get the same treatment.
                _allCountries.Add("CA", new CountryModel() { Code = "CA", Name = "Canada", PhoneCode = "1", PhoneIdd = "011" });
                _allCountries.Add("FR", new CountryModel() { Code = "FR", Name = "France", PhoneCode = "33", PhoneIdd = "00" });
                _allCountries.Add("DE", new CountryModel() { Code = "DE", Name = "Germany", PhoneCode = "49", PhoneIdd = "00" });
                _allCountries.Add("HK", new CountryModel() { Code = "HK", Name = "Hong Kong", PhoneCode = "852", PhoneIdd = "001" });
                _allCountries.Add("IN", new CountryModel() { Code = "IN", Name = "India", PhoneCode = "91", PhoneIdd = "00" });
                _allCountries.Add("IE", new CountryModel() { Code = "IE", Name = "Ireland", PhoneCode = "353", PhoneIdd = "00" });
                _allCountries.Add("IT", new CountryModel() { Code = "IT", Name = "Italy", PhoneCode = "39", PhoneIdd = "00" });
                _allCountries.Add("MX", new CountryModel() { Code = "MX", Name = "Mexico", PhoneCode = "52", PhoneIdd = "00" });
                _allCountries.Add("NZ", new CountryModel() { Code = "NZ", Name = "New Zealand", PhoneCode = "64", PhoneIdd = "00" });
                _allCountries.Add("SG", new CountryModel() { Code = "SG", Name = "Singapore", PhoneCode = "65", PhoneIdd = "001" });
                _allCountries.Add("ES", new CountryModel() { Code = "ES", Name = "Spain", PhoneCode = "34", PhoneIdd = "00" });
                _allCountries.Add("CH", new CountryModel() { Code = "CH", Name = "Switzerland", PhoneCode = "41", PhoneIdd = "00" });
                _allCountries.Add("GB", new CountryModel() { Code = "GB", Name = "United Kingdom", PhoneCode = "44", PhoneIdd = "00" });
                _allCountries.Add("US", new CountryModel() { Code = "US", Name = "USA", PhoneCode = "1", PhoneIdd = "011" });

            }
        }

        public static CountryModel GetCountryModelByCode(string countryCode)
        {
            // Null or empty codes return null without building the table.
            if (string.IsNullOrEmpty(countryCode))
            {
                return null;
            }
            LoadCountries();// make sure the model is loaded
            
            // Keys are upper case and the dictionary compares case-sensitively, so "gb" finds
            // nothing and returns null, as does any unlisted code.
            if (_allCountries.ContainsKey(countryCode))
            {
                return _allCountries[countryCode];
            }
            return null;
        }
    }
}
