using System;

namespace NHaml
{
    /// <summary>
    /// A template compiled to a class; each instance renders once per request.
    /// </summary>
    public class CompiledTemplate
    {
        private readonly Type _type;

        internal CompiledTemplate(Type type) => _type = type;

        public Template CreateInstance() => (Template)Activator.CreateInstance(_type);
    }
}
