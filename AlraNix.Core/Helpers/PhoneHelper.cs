/*
 * Checks and reshapes phone strings against fixed patterns. One is an international form of "8",
 * or "+" and one to three digits, followed by exactly ten digits; another is an "ext" extension; a
 * caller-supplied pattern can also be used. The search helper expands numbers with an 8 or +7
 * prefix into both prefix forms.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace AlraNix.Helpers
{
    public static class PhoneHelper
    {
        public static bool TryDecomposePhoneNumber(this string phoneNumber, out string countryCode, out string phoneBody)
        {
            countryCode = "";
            phoneBody = "";

            if (!IsIntPhoneNumber(phoneNumber))
                return false;

            // The body is always the last ten digits, so "+3801234567890" splits into "+380" and
            // "1234567890".
            var pattern = @"^(8|\+\d{1,3})(\d{10})$";
            Match match = Regex.Match(phoneNumber, pattern);
            if (!match.Success)
                return false;
            countryCode = match.Groups[1].ToString();
            phoneBody = match.Groups[2].ToString();

            return true;
        }

        public static bool IsExtPhoneNumber(this string phoneNumber)
        {
            if (string.IsNullOrEmpty(phoneNumber))
                return false;

            var pattern = @"^ext\d{1,10}$";
            return Regex.Match(phoneNumber, pattern).Success;
        }

        public static bool IsPhoneNumberByRegExp(string phoneNumber, string phoneregexp)
        {
            if (string.IsNullOrEmpty(phoneNumber))
                return false;

            // An empty pattern accepts any non-empty number, so IsValidPhoneNumber with its
            // default argument is true for every non-empty string.
            if (string.IsNullOrEmpty(phoneregexp))
                return true;

            return Regex.Match(phoneNumber, phoneregexp).Success;
        }

        public static bool IsIntPhoneNumber(this string phoneNumber)
        {
            if (string.IsNullOrEmpty(phoneNumber))
                return false;

            var pattern = @"^(8|\+\d{1,3})\d{10}$";
            return Regex.Match(phoneNumber, pattern).Success;
        }

        public static bool IsValidPhoneNumber(this string phoneNumber, string phoneregexp = "")
        {
            return IsExtPhoneNumber(phoneNumber) || IsIntPhoneNumber(phoneNumber) || IsPhoneNumberByRegExp(phoneNumber, phoneregexp);
        }

        public static string NormalizePhone(string phoneNumber)
        {
            if (string.IsNullOrEmpty(phoneNumber))
                return phoneNumber;

            // Removes double quotes, apostrophes, parentheses, spaces and hyphens, so "8 (912)
            // 345-67-89" becomes "89123456789".
            var pattern = @"[""'() -]+";
            return Regex.Replace(phoneNumber, pattern, "");
        }

        public static IEnumerable<string> PreparePhoneNumberToSearch(this string phoneNumber)
        {
            string countryCode = "";
            string phoneBody = "";

            var result = new List<string>();

            // The input is not normalized here, so a spaced or bracketed number fails
            // decomposition and is returned unchanged.
            if (TryDecomposePhoneNumber(phoneNumber, out countryCode, out phoneBody))
            {
                // "89123456789" yields "+79123456789" and "89123456789", so a search can match
                // either stored form. Other country codes keep only the input.
                if (countryCode == "8" || countryCode == "+7")
                {
                    result.Add($"+7{phoneBody}");
                    result.Add($"8{phoneBody}");
                }
                else
                {
                    result.Add(phoneNumber);
                }
            }
            else
            {
                result.Add(phoneNumber);
            }

            return result;
        }
    }
}
