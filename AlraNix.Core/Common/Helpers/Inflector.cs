namespace AlraNix.Common.Helpers
{
	public static class Inflector
	{
		/// <summary>English singular of a plural name: Categories -> Category, Boxes -> Box, Users -> User.</summary>
		public static string Singularize(this string word)
		{
			if (string.IsNullOrEmpty(word)) return word;
			if (word.EndsWith("ies")) return word.Substring(0, word.Length - 3) + "y";
			if (word.EndsWith("sses") || word.EndsWith("xes") || word.EndsWith("ches") || word.EndsWith("shes")) return word.Substring(0, word.Length - 2);
			if (word.EndsWith("s") && !word.EndsWith("ss")) return word.Substring(0, word.Length - 1);
			return word;
		}
	}
}
