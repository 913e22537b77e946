/*
 * Compiles every NHaml template under the application's Templates folder, including subfolders,
 * into the views output directory. Partials whose names start with an underscore or contain
 * "_formfields" are skipped. Compilation errors from all templates are gathered and raised
 * together in one initialization exception, so one bad template does not hide the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlraNix.Common;
using AlraNix.Configuration;
using NHaml;
using NHaml.Exceptions;
using AlraNix.Web.Infrastructure.View;


namespace AlraNix.Helpers
{
    public static class HamlHelper
    {
        public static void ViewCompiler()
        {
            var basePath = BootStrapper.ApplicationRoot;
            var templatesPath = Path.Combine(basePath, "Templates");
            var modelsPath = Path.Combine(basePath, "Views");
            var te = new TemplateEngine();
            var p = new NHamlOptions("ru-RU");
            te.Context.Include(p.GetType().Assembly);
            string[] files = Directory.GetFiles(templatesPath, "*.haml", SearchOption.AllDirectories);
            var errors = new List<string>();
            foreach (string templatePath in files.Where<string>(x =>
            {
                var fileName = Path.GetFileName(x);
                return fileName != null && (!fileName.StartsWith("_") && !fileName.Contains("_formfields"));
            }))
            {
                CompileView(templatePath, te, errors);
            }
            if (errors.Count > 0)
            {
                // Thrown only after every template has been tried, with the collected error lines
                // as details.
                throw ThrowHelper.InitializationFailedException("HamlViewcompilerResources", "NHamlCompiler.Error.1", errors);
            }
        }

        private static void CompileView(string templatePath, TemplateEngine te, IList<string> errors)
        {
            try
            {
                // Only TemplateCompilationException is collected; any other exception leaves
                // ViewCompiler at once.
                te.Compile(templatePath, null, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "views"), typeof(Template));
            }
            catch (TemplateCompilationException ex)
            {
                // Each failure adds a blank separator line, a header line naming the template,
                // then one line per compiler error prefixed with the file name.
                errors.Add(string.Empty);
                errors.Add(string.Format("Шаблон {0}", templatePath));
                foreach (object obj2 in ex.CompilerResults.Errors)
                {
                    errors.Add(string.Format("{0} {1}", Path.GetFileName(templatePath), obj2));
                }
            }
        }
    }

}
