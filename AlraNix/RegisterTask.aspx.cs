/*
 * Code-behind page whose load handler does nothing.
 */
using System;

namespace AlraNix
{
    public partial class RegisterTask : System.Web.UI.Page
    {

        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
