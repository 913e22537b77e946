using System.Collections.Generic;

namespace NHaml
{
    /// <summary>
    /// Results of HamlTemplate compilation
    /// </summary>
    public class CompilerResults
    {
        public CompilerResults()
        {
            // Starts empty rather than null, so a successful compilation reports zero errors and
            // callers can check the count without a null test.
            Errors = new List<CompilerError>();
        }

        /// <summary>
        /// Errors that occured during compilation of Haml template
        /// </summary>
        public List<CompilerError> Errors { get; set; }
    }
}
