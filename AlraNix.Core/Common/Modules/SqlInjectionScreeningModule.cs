using System.Text.RegularExpressions;
using AlraNix.Common.Exceptions;

namespace AlraNix.Common.Modules
{
	/// <summary>Screens a hand-written filter expression before it is put into SQL.</summary>
	public class SqlInjectionScreeningModule
	{
		private static readonly Regex Forbidden = new Regex(@";|--|/\*|\*/|\b(exec|execute|xp_\w*|sp_\w*|drop|alter|create|truncate|insert|update|delete|grant|revoke|shutdown|union)\b",
			RegexOptions.IgnoreCase | RegexOptions.Compiled);

		/// <summary>The expression as it is, or an AlraNixFilterException when it holds a statement separator, a comment or a forbidden keyword.</summary>
		public string Process(string value)
		{
			if (!string.IsNullOrEmpty(value) && Forbidden.IsMatch(value))
				throw new AlraNixFilterException("Forbidden SQL in filter: " + Forbidden.Match(value).Value);
			return value;
		}
	}
}
