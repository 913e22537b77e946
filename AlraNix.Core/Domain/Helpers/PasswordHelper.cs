/*
 * Scores password strength and generates random passwords. GetPasswordWeight adds one distinct bit
 * for each rule a password meets: length, lowercase, uppercase, digit and symbol.
 * ValidatePasswordStrength accepts a password only when that sum equals the integer value of the
 * combined policy flags. GeneratePassword draws every random choice through NextRandom, which uses
 * the cryptographic random generator.
 */
using AlraNix.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace AlraNix.Domain.Helpers
{
	public static class PasswordHelper
	{
		/// <summary>
		/// Combined policy flags; their integer value is the target that GetPasswordWeight must
		/// reach for a password to validate.
		/// </summary>
		const PasswordPolicyEnum ethalonWeight = PasswordPolicyEnum.Length | PasswordPolicyEnum.Digits | PasswordPolicyEnum.Letters | PasswordPolicyEnum.Caps | PasswordPolicyEnum.Special;
		/// <summary>
		/// Проверка пароля на сложность
		/// </summary>
		/// <param name="password"></param>
		/// <returns></returns>
		public static int GetPasswordWeight(string password)
		{
            // A missing or non-numeric setting parses to 0, and any value outside 3 to 24 falls
            // back to 8, so "2" and "30" both give 8.
            int.TryParse(Settings.GetFromDatabase("passminlength"), out var passMinLen);
			if(passMinLen == 0 || passMinLen < 3 || passMinLen > 24)
			{
                passMinLen = 8;
            }
			int weight = 0;

			// Each rule met adds its own power of two, so the sum records which rules passed: with
			// a minimum of 8, "Abcdef1!" scores 1+2+4+8+16 = 31, while "abc" scores only 2.
			weight = Regex.Match(password, $".{{{passMinLen},}}").Success ? weight + 1 : weight;
			weight = Regex.Match(password, @"[a-z]").Success ? weight + 2 : weight;
			weight = Regex.Match(password, @"[A-Z]").Success ? weight + 4 : weight;
			weight = Regex.Match(password, @"\d").Success ? weight + 8 : weight;
			weight = Regex.Match(password, @"[!""#$%&'()*\+,\-.\\/:;<=>?@\[\]^_`{|}~]").Success ? weight + 16 : weight;
			return weight;
		}
		public static int GetEthalonWeight()
		{
			return (int)ethalonWeight;
		}
		public static bool ValidatePasswordStrength(string password)
		{
			// Null or empty input counts as valid and is never scored.
			if (string.IsNullOrEmpty(password))
				return true;

			return GetPasswordWeight(password) == GetEthalonWeight();
		}
		/// <summary>
		/// Генератор случайных паролей
		/// </summary>
		/// <param name="RequiredLength"></param>
		/// <param name="RequiredUniqueChars"></param>
		/// <param name="RequireDigit"></param>
		/// <param name="RequireLowercase"></param>
		/// <param name="RequireNonAlphanumeric"></param>
		/// <param name="RequireUppercase"></param>
		/// <returns></returns>
		public static string GeneratePassword(int RequiredLength = 8, int RequiredUniqueChars = 4, bool RequireDigit = true, bool RequireLowercase = true, bool RequireNonAlphanumeric = true, bool RequireUppercase = true)
		{
			string[] randomChars = new[]
			{
				"ABCDEFGHJKLMNOPQRSTUVWXYZ",    // uppercase 
				"abcdefghijkmnopqrstuvwxyz",    // lowercase
				"0123456789",                   // digits
				"!@$?_-"                        // non-alphanumeric
			};
			System.Collections.Generic.List<char> chars = new System.Collections.Generic.List<char>();

			if (RequireUppercase)
				chars.Insert(NextRandom(0, chars.Count),
				randomChars[0][NextRandom(0, randomChars[0].Length)]);

			if (RequireLowercase)
				chars.Insert(NextRandom(0, chars.Count),
				randomChars[1][NextRandom(0, randomChars[1].Length)]);

			if (RequireDigit)
				chars.Insert(NextRandom(0, chars.Count),
				randomChars[2][NextRandom(0, randomChars[2].Length)]);

			if (RequireNonAlphanumeric)
				chars.Insert(NextRandom(0, chars.Count),
				randomChars[3][NextRandom(0, randomChars[3].Length)]);

			// i tracks chars.Count because each pass inserts exactly one character. The loop runs
			// until both the length and the distinct-character count are reached, so with the
			// defaults the four class characters are followed by at least four more.
			for (int i = chars.Count; i < RequiredLength
			   || chars.Distinct().Count() < RequiredUniqueChars; i++)
			{
				string rcs = randomChars[NextRandom(0, randomChars.Length)];
				chars.Insert(NextRandom(0, chars.Count),
				rcs[NextRandom(0, rcs.Length)]);
			}

			return new string(chars.ToArray());
		}

		private static int NextRandom(int minValue, int maxValue)
		{
			// An empty range returns minValue, so inserting into an empty list uses position 0
			// instead of calling GetInt32 with equal bounds, which throws.
			return maxValue > minValue ? RandomNumberGenerator.GetInt32(minValue, maxValue) : minValue;
		}
	}
}
