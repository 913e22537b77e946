using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis.CSharp;
using NHaml.Exceptions;

namespace NHaml
{
    /// <summary>
    /// Turns a HAML template, with its layout and partials inlined, into the C# body of CoreRender.
    /// </summary>
    internal class HamlGenerator
    {
        private record Line(int No, int Indent, string Text, string Raw);

        private static readonly HashSet<string> VoidTags = new(StringComparer.OrdinalIgnoreCase)
            { "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "param", "source", "wbr" };
        private static readonly Regex HashEntry = new(@"^\s*[:@]?(?:""([^""]+)""|'([^']+)'|([\w\-:]+))\s*(?:=>|=|:)\s*(.+)$", RegexOptions.Singleline);
        private readonly StringBuilder _code = new(), _text = new();
        private readonly string _basePath;
        private string _content, _file;
        private int _depth;
        public readonly List<string> Files = new(), Usings = new();

        public HamlGenerator(string basePath) => _basePath = basePath;

        /// <summary>
        /// With a layout, the layout is rendered and the template goes where the layout has a lone "_".
        /// </summary>
        public string Generate(string template, string layout)
        {
            _content = layout != null ? template : null;
            Emit(layout ?? template);
            Flush();
            return "{\n" + _code + "}";
        }

        private void Emit(string path)
        {
            if (path == null)
                return;
            if (++_depth > 30)
                throw Error(0, "partials nested too deep at " + path);
            string saved = _file;
            _file = TemplateEngine.Resolve(path) ?? path;
            Files.Add(_file);
            List<Line> lines = File.ReadAllLines(_file).Select((t, n) => new Line(n + 1, t.Length - t.TrimStart().Length, t.Trim(), t)).Where(l => l.Text.Length > 0).ToList();
            int i = 0;
            Raw("{");
            Block(lines, ref i, -1);
            Raw("}");
            _file = saved;
            _depth--;
        }

        private void Block(List<Line> ls, ref int i, int indent)
        {
            while (i < ls.Count && ls[i].Indent > indent)
            {
                Line l = ls[i++];
                int start = i;
                bool kids = i < ls.Count && ls[i].Indent > l.Indent;
                string t = l.Text;
                if (t.StartsWith("-#"))
                    while (i < ls.Count && ls[i].Indent > l.Indent) i++;
                else if (t[0] == '-')
                {
                    string c = t.Substring(1).Trim();
                    if (kids)
                    {
                        Code(c, l.No);
                        Raw("{");
                        Block(ls, ref i, l.Indent);
                        Raw("}");
                    }
                    else
                        Code(c.EndsWith(";") || c.EndsWith("{") || c.EndsWith("}") ? c : c + ";", l.No);
                }
                else if (t[0] == ':')
                    Filter(t.Substring(1).Trim(), ls, ref i, l);
                else if (t.StartsWith("!!!"))
                    Lit(t.Contains("xml", StringComparison.OrdinalIgnoreCase) ? "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n" : "<!DOCTYPE html>\n");
                else if (t[0] == '/')
                {
                    string c = t.Substring(1).Trim();
                    if (c.StartsWith("["))
                    {
                        Lit("<!--" + c + ">\n");
                        Block(ls, ref i, l.Indent);
                        Lit("<![endif]-->\n");
                    }
                    else if (kids)
                    {
                        Lit("<!--\n");
                        Block(ls, ref i, l.Indent);
                        Lit("-->\n");
                    }
                    else
                        Lit("<!-- " + c + " -->\n");
                }
                else if (t == "_")
                {
                    string c = _content;
                    _content = null;
                    Emit(c);
                    _content = c;
                }
                else if (t.StartsWith("_ "))
                    Emit(FindPartial(t.Substring(2).Trim().Trim('"'), l.No));
                else if (t.StartsWith("@using "))
                    Usings.Add(t.Substring(7).Trim().TrimEnd(';'));
                else if (t.StartsWith("!=") || t.StartsWith("&=") || t[0] == '=')
                {
                    Output(t, l.No);
                    Lit("\n");
                }
                else if (t[0] == '\\')
                    Text(t.Substring(1) + "\n", l.No, true);
                else if (t[0] == '%' || IsName(t, '.') || IsName(t, '#'))
                    Element(l, ls, ref i, kids);
                else
                    Text(t + "\n", l.No, true);
                if (kids && i == start)
                    Block(ls, ref i, l.Indent);
            }
        }

        private void Element(Line l, List<Line> ls, ref int i, bool kids)
        {
            string s = l.Text, tag = "div", id = null;
            int p = 0;
            List<string> cls = new();
            List<(string Name, string Expr)> attrs = new();
            if (s[0] == '%')
                tag = Name(s, ref p);
            while (IsName(s.Substring(p), '.') || IsName(s.Substring(p), '#'))
            {
                char c = s[p];
                string n = Name(s, ref p);
                if (c == '.') cls.Add(n); else id = n;
            }
            while (p < s.Length && (s[p] == '{' || s[p] == '('))
            {
                int e = Match(s, p, l.No);
                string inner = s.Substring(p + 1, e - p - 1);
                if (s[p] == '{') HashAttributes(inner, attrs, l.No); else HtmlAttributes(inner, attrs, l.No);
                p = e + 1;
            }
            bool selfClose = p < s.Length && s[p] == '/';
            if (selfClose) p++;
            while (p < s.Length && (s[p] == '<' || s[p] == '>')) p++;
            string rest = s.Substring(p).Trim();
            Lit("<" + tag);
            List<string> dynCls = attrs.Where(a => a.Name == "class").Select(a => "(" + a.Expr + ")").ToList();
            if (dynCls.Count > 0)
                Code("WriteAttribute(textWriter, \"class\", JoinClasses(" + string.Join(", ", cls.Select(c => Quote(c)).Concat(dynCls)) + "));", l.No);
            else if (cls.Count > 0)
                Lit(" class=\"" + string.Join(" ", cls) + "\"");
            if (attrs.Any(a => a.Name == "id"))
                Code("WriteAttribute(textWriter, \"id\", " + attrs.Last(a => a.Name == "id").Expr + ");", l.No);
            else if (id != null)
                Lit(" id=\"" + id + "\"");
            foreach (var a in attrs.Where(a => a.Name != "class" && a.Name != "id"))
                Code("WriteAttribute(textWriter, " + Quote(a.Name) + ", " + a.Expr + ");", l.No);
            if ((selfClose || VoidTags.Contains(tag)) && rest.Length == 0 && !kids)
            {
                Lit(" />\n");
                return;
            }
            Lit(">");
            if (rest.StartsWith("=") || rest.StartsWith("!=") || rest.StartsWith("&="))
                Output(rest, l.No);
            else
                Text(rest, l.No, true);
            if (kids)
            {
                Lit("\n");
                Block(ls, ref i, l.Indent);
            }
            Lit("</" + tag + ">\n");
        }

        private void Output(string t, int no)
        {
            bool raw = t.StartsWith("!=");
            string expr = t.Substring(t[0] == '=' ? 1 : 2).Trim();
            Code(raw ? "textWriter.Write(" + expr + ");" : "textWriter.Write(Encode(" + expr + "));", no);
        }

        /// <summary>
        /// :javascript, :css and :plain take their indented lines as they are, with #{} unencoded.
        /// </summary>
        private void Filter(string name, List<Line> ls, ref int i, Line l)
        {
            List<Line> body = new();
            while (i < ls.Count && ls[i].Indent > l.Indent) body.Add(ls[i++]);
            int cut = body.Count > 0 ? body.Min(b => b.Indent) : 0;
            string tag = name == "javascript" ? "script" : name == "css" ? "style" : null;
            if (tag != null) Lit("<" + tag + ">\n");
            foreach (Line b in body) Text(b.Raw.Substring(cut) + "\n", b.No, false);
            if (tag != null) Lit("</" + tag + ">\n");
        }

        private void HashAttributes(string s, List<(string, string)> attrs, int no)
        {
            foreach (string entry in Split(s).Where(e => e.Trim().Length > 0))
            {
                Match m = HashEntry.Match(entry);
                if (!m.Success)
                    throw Error(no, "bad attribute \"" + entry.Trim() + "\"");
                attrs.Add((m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value, m.Groups[4].Value.Trim()));
            }
        }

        private void HtmlAttributes(string s, List<(string, string)> attrs, int no)
        {
            int p = 0;
            while (p < s.Length)
            {
                if (char.IsWhiteSpace(s[p])) { p++; continue; }
                int st = p;
                while (p < s.Length && !char.IsWhiteSpace(s[p]) && s[p] != '=') p++;
                string name = s.Substring(st, p - st), value = "true";
                while (p < s.Length && char.IsWhiteSpace(s[p])) p++;
                if (p < s.Length && s[p] == '=')
                {
                    p++;
                    while (p < s.Length && char.IsWhiteSpace(s[p])) p++;
                    if (p < s.Length && (s[p] == '"' || s[p] == '\''))
                    {
                        int e = p;
                        while (++e < s.Length && s[e] != s[p])
                            if (s[e] == '#' && e + 1 < s.Length && s[e + 1] == '{') e = Match(s, e + 1, no);
                        value = "string.Concat(" + string.Join(", ", Parts(s.Substring(p + 1, e - p - 1), no).Select(x => x.Code ? "(" + x.S + ")" : Quote(x.S)).DefaultIfEmpty("\"\"")) + ")";
                        p = e + 1;
                    }
                    else
                    {
                        st = p;
                        while (p < s.Length && !char.IsWhiteSpace(s[p])) p++;
                        value = s.Substring(st, p - st);
                    }
                }
                attrs.Add((name, value));
            }
        }

        /// <summary>
        /// Literal text, with #{expr} written encoded (or raw in filters); \#{ keeps the characters.
        /// </summary>
        private void Text(string s, int no, bool encode)
        {
            foreach (var (code, part) in Parts(s, no))
                if (code) Code("textWriter.Write(" + (encode ? "Encode(" + part + ")" : part) + ");", no); else Lit(part);
        }

        private IEnumerable<(bool Code, string S)> Parts(string s, int no)
        {
            int p = 0;
            while (p < s.Length)
            {
                int k = s.IndexOf("#{", p, StringComparison.Ordinal);
                if (k < 0)
                {
                    yield return (false, s.Substring(p));
                    yield break;
                }
                if (k > 0 && s[k - 1] == '\\')
                {
                    yield return (false, s.Substring(p, k - 1 - p) + "#{");
                    p = k + 2;
                    continue;
                }
                if (k > p) yield return (false, s.Substring(p, k - p));
                int e = Match(s, k + 1, no);
                yield return (true, s.Substring(k + 2, e - k - 2));
                p = e + 1;
            }
        }

        private string FindPartial(string name, int no)
        {
            string rel = name.TrimStart('~', '/');
            if (!rel.EndsWith(".haml", StringComparison.OrdinalIgnoreCase)) rel += ".haml";
            string dir = Path.GetDirectoryName(_file);
            List<string> dirs = new() { dir };
            if (_basePath != null) dirs.Add(_basePath);
            for (string d = Path.GetDirectoryName(dir); d != null; d = Path.GetDirectoryName(d)) dirs.Add(d);
            foreach (string d in dirs)
                foreach (string f in new[] { rel, Path.Combine(Path.GetDirectoryName(rel), "_" + Path.GetFileName(rel)) })
                    if (TemplateEngine.Resolve(Path.Combine(d, f)) is string found)
                        return found;
            throw Error(no, "partial not found: " + name);
        }

        private static bool IsName(string t, char c) => t.Length > 1 && t[0] == c && (char.IsLetter(t[1]) || t[1] == '_' || t[1] == '-');

        private static string Name(string s, ref int p)
        {
            int st = ++p;
            while (p < s.Length && (char.IsLetterOrDigit(s[p]) || s[p] == '-' || s[p] == '_' || s[p] == ':')) p++;
            return s.Substring(st, p - st);
        }

        private static int EndQuote(string s, int p)
        {
            char q = s[p];
            while (++p < s.Length && s[p] != q)
                if (s[p] == '\\') p++;
            return p;
        }

        private int Match(string s, int p, int no)
        {
            for (int depth = 0; p < s.Length; p++)
            {
                char c = s[p];
                if (c == '"' || c == '\'') p = EndQuote(s, p);
                else if ("([{".IndexOf(c) >= 0) depth++;
                else if (")]}".IndexOf(c) >= 0 && --depth == 0) return p;
            }
            throw Error(no, "unbalanced brackets in \"" + s + "\"");
        }

        private static List<string> Split(string s)
        {
            List<string> parts = new();
            int depth = 0, last = 0;
            for (int p = 0; p < s.Length; p++)
            {
                char c = s[p];
                if (c == '"' || c == '\'') p = EndQuote(s, p);
                else if ("([{".IndexOf(c) >= 0) depth++;
                else if (")]}".IndexOf(c) >= 0) depth--;
                else if (c == ',' && depth == 0)
                {
                    parts.Add(s.Substring(last, p - last));
                    last = p + 1;
                }
            }
            parts.Add(s.Substring(last));
            return parts;
        }

        private static string Quote(string s) => SymbolDisplay.FormatLiteral(s, true);

        private void Lit(string s) => _text.Append(s);

        private void Flush()
        {
            if (_text.Length > 0)
                _code.Append("textWriter.Write(").Append(Quote(_text.ToString())).Append(");\n");
            _text.Clear();
        }

        private void Raw(string s)
        {
            Flush();
            _code.Append(s).Append('\n');
        }

        private void Code(string c, int no) => Raw("#line " + no + " \"" + _file + "\"\n" + c);

        private TemplateCompilationException Error(int no, string message) =>
            new(new CompilerResults { Errors = { new CompilerError { Line = no, Description = Path.GetFileName(_file) + ": " + message } } });
    }
}
