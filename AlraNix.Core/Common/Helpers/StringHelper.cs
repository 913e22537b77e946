namespace AlraNix.Common.Helpers
{
	public static class StringHelper
	{
	}
}
