/*
 * Keeps the application configuration, site name and virtual path in static properties. Init must
 * run before AppSettings is read, because AppSettings reads from Configuration.
 */
namespace AlraNix.Helpers
{
	using Microsoft.Extensions.Configuration;

	public static class ConfigurationHelper
	{
		public static IConfiguration Configuration { get; private set; }
		public static string SiteName { get; set; }
		public static string ApplicationVirtualPath { get; set; }

		public static void Init(IConfiguration configuration,string siteName, string path)
		{
			Configuration = configuration;
			SiteName = siteName;
			ApplicationVirtualPath = path;
		}

		//
		// Summary:
		//     Used to retrieve the GetSection "AppSettings" with its
		//     child properties i.e AppSettings.Setting
		public static IConfiguration AppSettings  // ConfigurationHelper.AppSettings["x"]
		{
			get
			{
                // A key missing from the section reads as null rather than throwing.
                return Configuration.GetSection("AppSettings");
			}
		}
	}
}
