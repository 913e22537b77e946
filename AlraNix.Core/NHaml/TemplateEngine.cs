using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using NHaml.Exceptions;

namespace NHaml
{
    /// <summary>
    /// Compiles HAML templates to C# classes with Roslyn. Compiled classes are cached for the process
    /// (engines are created per request) and recompiled when one of their files changes.
    /// </summary>
    public class TemplateEngine
    {
        private static readonly ConcurrentDictionary<string, (CompiledTemplate Template, string[] Files, DateTime Time)> Cache = new();
        private static readonly ConcurrentDictionary<string, MetadataReference> References = new();
        private static readonly object CompileLock = new();
        private static readonly string[] DefaultUsings =
            { "System", "System.Collections", "System.Collections.Generic", "System.Data", "System.Globalization", "System.IO", "System.Linq", "System.Text", "System.Web" };
        private static int _counter;
        private readonly List<Assembly> _assemblies = new();

        public TemplateEngine Context => this;

        public void AddReference(Assembly assembly) => _assemblies.Add(assembly);

        public void Include(Assembly assembly) => AddReference(assembly);

        public CompiledTemplate Compile(string templatePath, string layoutPath, string basePath, Type templateBaseType)
        {
            string key = string.Join("|", templatePath, layoutPath, basePath, templateBaseType.AssemblyQualifiedName);
            bool Cached(out CompiledTemplate t)
            {
                bool ok = Cache.TryGetValue(key, out var e) && e.Files.All(f => File.GetLastWriteTimeUtc(f) <= e.Time);
                t = e.Template;
                return ok;
            }
            if (Cached(out CompiledTemplate result))
                return result;
            lock (CompileLock)
            {
                if (Cached(out result))
                    return result;
                DateTime time = DateTime.UtcNow;
                HamlGenerator gen = new(basePath);
                string body = gen.Generate(templatePath, layoutPath);
                string name = "Template" + ++_counter;
                string code = string.Concat(DefaultUsings.Concat(gen.Usings).Append(templateBaseType.Namespace).Where(u => u != null).Distinct().Select(u => "using " + u + ";\n"))
                    + "namespace NHamlTemplates {\npublic class " + name + " : global::" + templateBaseType.FullName.Replace('+', '.') + " {\n"
                    + "protected override void CoreRender(global::System.IO.TextWriter textWriter)\n" + body + "\n#line default\n}\n}\n";
                CSharpCompilation compilation = CSharpCompilation.Create(name, new[] { CSharpSyntaxTree.ParseText(code) }, GetReferences(templateBaseType),
                    new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Release));
                using MemoryStream ms = new();
                var emit = compilation.Emit(ms);
                if (!emit.Success)
                {
                    CompilerResults errors = new();
                    foreach (Diagnostic d in emit.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error))
                    {
                        FileLinePositionSpan span = d.Location.GetMappedLineSpan();
                        errors.Errors.Add(new CompilerError { Line = span.StartLinePosition.Line + 1, Description = Path.GetFileName(span.Path) + ": " + d.GetMessage() });
                    }
                    throw new TemplateCompilationException(errors);
                }
                result = new CompiledTemplate(Assembly.Load(ms.ToArray()).GetType("NHamlTemplates." + name));
                Cache[key] = (result, gen.Files.ToArray(), time);
                return result;
            }
        }

        private IEnumerable<MetadataReference> GetReferences(Type baseType) =>
            ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") ?? "").Split(Path.PathSeparator)
                .Concat(AppDomain.CurrentDomain.GetAssemblies().Concat(_assemblies).Append(baseType.Assembly).Where(a => !a.IsDynamic).Select(a => a.Location))
                .Where(p => p.Length > 0)
                .GroupBy(Path.GetFileNameWithoutExtension, StringComparer.OrdinalIgnoreCase)
                .Select(g => References.GetOrAdd(g.First(), p => MetadataReference.CreateFromFile(p)))
                .ToList();

        /// <summary>
        /// Finds a file ignoring the case of each path segment (views are named in mixed case); null if absent.
        /// </summary>
        internal static string Resolve(string path)
        {
            if (path == null || File.Exists(path))
                return path;
            string full = Path.GetFullPath(path), cur = Path.GetPathRoot(full);
            foreach (string seg in full.Substring(cur.Length).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            {
                string next = Path.Combine(cur, seg);
                if (!Directory.Exists(next) && !File.Exists(next))
                    next = Directory.Exists(cur) ? Directory.EnumerateFileSystemEntries(cur).FirstOrDefault(e => string.Equals(Path.GetFileName(e), seg, StringComparison.OrdinalIgnoreCase)) : null;
                if (next == null)
                    return null;
                cur = next;
            }
            return File.Exists(cur) ? cur : null;
        }
    }
}
