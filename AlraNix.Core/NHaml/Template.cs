using System;
using System.IO;
using System.Linq;
using System.Net;

namespace NHaml
{
    /// <summary>
    /// Base of every compiled template; the generated class overrides CoreRender.
    /// </summary>
    public abstract class Template
    {
        public void Render(TextWriter textWriter) => CoreRender(textWriter);

        protected abstract void CoreRender(TextWriter textWriter);

        protected static string Encode(object value) => WebUtility.HtmlEncode(Convert.ToString(value));

        /// <summary>
        /// Writes name="value"; null or false leaves the attribute out, true writes name="name".
        /// </summary>
        protected static void WriteAttribute(TextWriter textWriter, string name, object value)
        {
            if (value == null || value is false)
                return;
            textWriter.Write(" " + name + "=\"" + (value is true ? name : Encode(value)) + "\"");
        }

        protected static string JoinClasses(params object[] classes)
        {
            string s = string.Join(" ", classes.Where(c => c != null && c is not false).Select(Convert.ToString).Where(c => c.Length > 0));
            return s.Length > 0 ? s : null;
        }
    }
}
