/*
 * Collects every IBundleConfig service from the MVC dependency resolver. Each one registers its
 * bundles once without a language, then once for each listed language code in order. Bundle
 * optimization is switched on last, outside debug mode.
 */
namespace AlraNix.App_Start
{
    using AlraNix.Mvc.Infrastructure;
    using System.Linq;
    using System.Web.Mvc;
    using System.Web.Optimization;
    using WebGrease.Css.Extensions;

    public class GlobalBundleConfig
    {
        public static void RegisterBundles(BundleCollection bundles)
        {

            var bundleConfigSet = DependencyResolver.Current.GetServices<IBundleConfig>().ToArray();

            bundleConfigSet.ForEach(c => c.RegisterBundles(bundles));

            string[] lngSet = { "ru", "en", "el", "es", "pt", "de", "zh", "lv" };
            foreach (var lng in lngSet)
            {
                var lng1 = lng;
                bundleConfigSet.ForEach(c => c.RegisterBundles(bundles, lng1));
            }

            // When there is no current HttpContext, optimization is turned on, the same as when
            // debugging is disabled.
            BundleTable.EnableOptimizations = System.Web.HttpContext.Current == null || !System.Web.HttpContext.Current.IsDebuggingEnabled;
        }
    }
}
