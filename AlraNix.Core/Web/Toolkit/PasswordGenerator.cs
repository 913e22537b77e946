using System;
using System.Web;
using System.Security.Cryptography;

namespace AlraNix.Web.Toolkit
{
	/// <summary>
	/// Generates a random password of the specified length.
	/// </summary>
	public sealed class PasswordGenerator
	{
		#region Private Constants

		/// <summary>
		/// Minimum password length.
		/// </summary>
		/// <value>The default minimum length.</value>
		private const int DefaultMinPasswordLength = 8;

		/// <summary>
		/// Maximum password length.
		/// </summary>
		/// <value>The default maximum length.</value>
		private const int DefaultMaxPasswordLength = 10;

		/// <summary>
		/// Lowercase characters
		/// </summary>
		/// <value>The password chars LCASE.</value>
		private const string PasswordCharsLcase = "abcdefgijkmnopqrstwxyz";

		/// <summary>
		/// Uppercase
		/// </summary>
		/// <value>The password chars UCASE.</value>
		private const string PasswordCharsUcase = "ABCDEFGHJKLMNPQRSTWXYZ";

		/// <summary>
		/// Numeric
		/// </summary>
		/// <value>The password chars numeric.</value>
		private const string PasswordCharsNumeric = "23456789";

		/// <summary>
		/// Special characters
		/// </summary>
		/// <value>The password chars special.</value>
		private const string PasswordCharsSpecial = "*$-+?_&=!%{}/";

		#endregion Private Constants

		#region Public Class Methods

		/// <summary>
		/// Generates the specified minimum length.
		/// </summary>
		/// <returns>A password of the specified length.</returns>
		public static String Generate()
		{
			// Uses the default range of 8 to 10 characters with special characters.
			return Generate(DefaultMinPasswordLength, DefaultMaxPasswordLength, true);
		}

		/// <summary>
		/// Generates the specified password length.
		/// </summary>
		/// <param name="length">The password length.</param>
		/// <returns>The random password</returns>
		public static String Generate(int length)
		{
			// An equal minimum and maximum gives a fixed length; zero or a negative value returns
			// null.
			return Generate(length, length, true);
		}
		/// <summary>
		/// Generates the specified minimum length.
		/// </summary>
		/// <param name="minlength">The minimum length.</param>
		/// <param name="maxlength">The maximum length.</param>
		public static String Generate(int minlength, int maxlength)
		{
			// Special characters and uppercase are both included.
			return Generate(minlength, maxlength, true);
		}

		/// <summary>
		/// Generates the specified minimum length.
		/// </summary>
		/// <param name="minlength">The minimum length.</param>
		/// <param name="maxlength">The maximum length.</param>
		/// <param name="usespecialchars">if set to <c>true</c> [usespecialchars].</param>
		public static String Generate(int minlength, int maxlength, bool usespecialchars)
		{
            // Uppercase is included by default; only the four-argument overload can turn it off.
            return Generate(minlength, maxlength, usespecialchars, true);
		}

		/// <summary>
		/// Generates the specified minimum length.
		/// </summary>
		/// <param name="minLength">The minimum length.</param>
		/// <param name="maxLength">The maximum length.</param>
		/// <param name="useSpecialChars">if set to <c>true</c> [usespecialchars].</param>
        /// <param name="useUcaseChars">if set to <c>true</c> [use UCASE].</param>
		public static String Generate(int minLength, int maxLength, bool useSpecialChars, bool useUcaseChars)
		{
			// Make sure that input parameters are valid.
			if (minLength <= 0 || maxLength <= 0 || minLength > maxLength)
				return null;

            // Create arrays with characters that can be used.
			char[][] charGroups;

            // Uppercase only joins when useUcaseChars is true, and special characters only when
            // both flags are true, so specials alone never enable their group.
            if (useSpecialChars & useUcaseChars)
            {
                charGroups = new char[][] {
				                          PasswordCharsLcase.ToCharArray(),
				                          PasswordCharsUcase.ToCharArray(),
				                          PasswordCharsNumeric.ToCharArray(),
				                          PasswordCharsSpecial.ToCharArray()
			                          };
            }
            else if (useUcaseChars)
            {
                charGroups = new char[][] {
				                          PasswordCharsLcase.ToCharArray(),
				                          PasswordCharsUcase.ToCharArray(),
				                          PasswordCharsNumeric.ToCharArray()
			                          };
            }
            else
            {
                charGroups = new char[][] {
				                          PasswordCharsLcase.ToCharArray(),
				                          PasswordCharsNumeric.ToCharArray()
			                          };
            }
			// Use this array to track the number of unused characters in each
			// character group.
			var charsLeftInGroup = new int[charGroups.Length];
			// Initially, all characters in each group are not used.
			for (var i = 0; i < charsLeftInGroup.Length; i++)
				charsLeftInGroup[i] = charGroups[i].Length;
			// Use this array to track (iterate through) unused character groups.
			var leftGroupsOrder = new int[charGroups.Length];
			// Initially, all character groups are not used.
			for (var i = 0; i < leftGroupsOrder.Length; i++)
				leftGroupsOrder[i] = i;

			// This array will hold password characters.
			var password = (minLength < maxLength) ? new char[RandomNumberGenerator.GetInt32(minLength, maxLength + 1)] : new char[minLength];

			// Index of the left group used. Initially, there are no groups used.
			var nextLeftGroupsOrderIdx = leftGroupsOrder.Length - 1;

			#region Generate Password Characters

	        // Generate password characters one at a time.
	        for (var i = 0; i < password.Length; i++)
	        {
		        // Index which will point to a random unused character group.
		        int nextLeftGroupsOrderPos;

		        // If only one character group remained unused, we don't have a
		        // choice, so we will use it.
		        if (nextLeftGroupsOrderIdx == 0)
			        nextLeftGroupsOrderPos = 0;

					// Otherwise, get a random character group.
		        else
			        nextLeftGroupsOrderPos = RandomNumberGenerator.GetInt32(0,
			                                             nextLeftGroupsOrderIdx + 1);

		        // This is the actual index of the character group from which we
		        // will grab the next character.
		        var nextGroupIdx = leftGroupsOrder[nextLeftGroupsOrderPos];

		        // Index which points to a random unused character in this group.
		        int nextCharIdx;

		        // Get the actual index of the unused character in this character
		        // group.
                int lastCharIdx;

                // charsLeftInGroup[g] counts the unused characters at the front of group g; the
                // used ones are swapped to the back.
                lastCharIdx = charsLeftInGroup[nextGroupIdx] - 1;

				// If only one unused character is left, the next character will
		        // be at the lastCharIdx position.
		        if (lastCharIdx == 0)
			        nextCharIdx = 0;

				// Otherwise, get a truly random character.
		        else
			        nextCharIdx = RandomNumberGenerator.GetInt32(0,
			                                  lastCharIdx + 1);

		        // Add this character to the password.
		        password[i] = charGroups[nextGroupIdx][nextCharIdx];

        		// If we only have one unused character left in this category,
		        // re-set the number of used categories of this type for them to
		        // be all back.
		        if (lastCharIdx == 0)
			        charsLeftInGroup[nextGroupIdx] =
				        charGroups[nextGroupIdx].Length;

				// Otherwise, we need to remove used character from the group...
		        else
		        {
			        // If the character we used is not the last one, swap the last
			        // unused character for it to avoid using the same character
			        // again.
			        if (lastCharIdx != nextCharIdx)
			        {
				        // Moving the chosen character past the unused range means it cannot be
				        // drawn again until the group is refilled.
				        var temp = charGroups[nextGroupIdx][lastCharIdx];
				        charGroups[nextGroupIdx][lastCharIdx] =
					        charGroups[nextGroupIdx][nextCharIdx];
				        charGroups[nextGroupIdx][nextCharIdx] = temp;
			        }

			        // Decrement the count of unused character in this group.
			        charsLeftInGroup[nextGroupIdx]--;
		        }

				// If we only have one unused group of characters left and it
		        // contains no unused characters, re-set both the left character
		        // groups as well.
		        if (nextLeftGroupsOrderIdx == 0)
			        nextLeftGroupsOrderIdx = leftGroupsOrder.Length - 1;

				// Otherwise, we need to remove left char group...
		        else
		        {
			        // If the character group we used is not the last one, swap the
			        // last unused group for it to avoid using the same group
			        // again.
			        if (nextLeftGroupsOrderIdx != nextLeftGroupsOrderPos)
			        {
				        // Groups are consumed the same way: a used group goes past
				        // nextLeftGroupsOrderIdx, so each group is used once before any repeats,
				        // at least while the password is as long as the group count.
				        var temp = leftGroupsOrder[nextLeftGroupsOrderIdx];
				        leftGroupsOrder[nextLeftGroupsOrderIdx] =
					        leftGroupsOrder[nextLeftGroupsOrderPos];
				        leftGroupsOrder[nextLeftGroupsOrderPos] = temp;
			        }

			        // Decrement the count of unused groups.
			        nextLeftGroupsOrderIdx--;
		        }
	        }
			#endregion Generate Password Characters
			// Convert password characters into a string and return the result.
			return new String(password);
		}
		#endregion Public Methods
	}
}
