using System;

namespace NHaml.Exceptions
{
    /// <summary>
    /// Thrown when a template, its layout or a partial does not parse or compile.
    /// </summary>
    public class TemplateCompilationException : Exception
    {
        public TemplateCompilationException(CompilerResults compilerResults)
            : base("Template compilation failed:\n" + string.Join("\n", compilerResults.Errors)) =>
            CompilerResults = compilerResults;

        public CompilerResults CompilerResults { get; }
    }
}
