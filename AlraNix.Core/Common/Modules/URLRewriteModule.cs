/*
 * An HTTP module that rewrites each request path as its request begins. The rules come from
 * URLHelper.GetRedirectUrl, which matches the path against configured patterns.
 */
using AlraNix.Common.Helpers;

using System;
using System.Web;

namespace AlraNix.Common.Modules
{
    /// <summary>
    /// Custom URL Rewrite Module that rewrites RESTfull URLs
    /// </summary>
    public class URLRewriteModule : IHttpModule
    {
        #region IHttpModule Members

        void IHttpModule.Dispose()
        {
        }

        void IHttpModule.Init(HttpApplication app)
        {
            app.BeginRequest += RewriteUrl;
        }

        #endregion IHttpModule Members

        private void RewriteUrl(object sender, EventArgs e)
        {
            var httpApp = sender as HttpApplication;
            if (httpApp == null) return;

            var url = URLHelper.GetRedirectUrl(httpApp.Request.Url.AbsolutePath, httpApp.Request.ApplicationPath);

            // Requests whose path matches no pattern keep their original path.
            if (!String.IsNullOrEmpty(url))
            {
                httpApp.Context.RewritePath(url);
            }
        }
    }
}
