namespace NHaml
{
    /// <summary>
    /// Holds one compilation problem; nothing here checks that Line is positive or Description
    /// non-null.
    /// </summary>
    public class CompilerError
    {
        /// <summary>
        /// Line number of the compilation error
        /// </summary>
        public int Line { get; set; }

        /// <summary>
        /// Compilation error description
        /// </summary>
        public string Description { get; set; }

        public override string ToString() => "Line " + Line + ": " + Description;
    }
}
