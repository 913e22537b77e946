/*
 * Registers the Meetings task type's scripts and stylesheets as ASP.NET bundles, so a page can
 * request each group under one virtual path.
 */
using System.Web.Optimization;
using AlraNix.Mvc.Infrastructure;

namespace AlraNix.Mvc
{
    public class BundleConfig : IBundleConfig
    {
        public void RegisterBundles(BundleCollection bundles)
        {
			//--------------------TASKTYPE SCRIPTS & STYLES---------------------
			bundles.Add(new ScriptBundle("~/bundles/MeetingsScripts").Include(
				
				"~/Scripts/customTaskTypes/Meetings/task.js"
				, "~/Scripts/date.js"
	            , "~/Scripts/jquery.scrollto.js"
	            , "~/Scripts/jquery.timeselect.js"
			).UpdateBundleCache());

			// The stylesheets pair with the scripts above, including the CSS for the timeselect
			// plugin.
			bundles.Add(new StyleBundle("~/bundles/MeetingsStyles").Include(
				
				"~/Content/customTaskTypes/Meetings/meetings.css"
				, "~/Content/jquery.timeselect.css"
			).UpdateBundleCache());
		}

		/// <summary>
		/// This overload adds no bundles, whatever language is passed.
		/// </summary>
		public void RegisterBundles(BundleCollection bundles, string language)
		{
		}
    }
}
