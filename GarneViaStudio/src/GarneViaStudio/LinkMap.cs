/*
 * Builds a two-way import graph over a project's documents, then turns chosen documents into short
 * text summaries for an assistant. The constructor registers every document by path first, so an
 * import can link to a document listed later. It then scans each TypeScript, JavaScript or Python
 * document's text, resolves every relative import to a full path, and records the link in both
 * directions. Describe reads those sets, and Context joins descriptions under a fixed byte limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace GarneViaStudio
{
    sealed class LinkMap
    {
        readonly Project project;
        /// <summary>
        /// Path lookup ignores case, so two documents whose paths differ only in case share one key
        /// and the later one wins.
        /// </summary>
        readonly Dictionary<string, SourceEdit> byPath = new Dictionary<string, SourceEdit>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<SourceEdit, HashSet<SourceEdit>> outgoing = new Dictionary<SourceEdit, HashSet<SourceEdit>>();
        readonly Dictionary<SourceEdit, HashSet<SourceEdit>> incoming = new Dictionary<SourceEdit, HashSet<SourceEdit>>();
        /// <summary>
        /// Only specifiers that start with ./ or ../ are captured, so package imports are never
        /// linked; each regex match gets a 250 ms timeout.
        /// </summary>
        static readonly Regex js = new Regex(@"(?:\bfrom\s*|\bimport\s*(?:\(\s*)?|\brequire\s*\(\s*)['""](?<path>\.\.?/[^'""\r\n]{1,200})['""]", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
        static readonly Regex py = new Regex(@"(?m)^[ \t]*(?:from|import)[ \t]+(?<path>[\w.]{1,200})\b", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
        public LinkMap(Project p, CancellationToken token)
        {
            project = p;
            foreach (SourceEdit d in p.Docs) { byPath[d.PathName] = d; outgoing[d] = new HashSet<SourceEdit>(); incoming[d] = new HashSet<SourceEdit>(); }
            foreach (SourceEdit d in p.Docs)
            {
                token.ThrowIfCancellationRequested();
                string ext = Path.GetExtension(d.PathName).ToLowerInvariant();
                bool python = ext == ".py";
                if (!python && !new[] { ".ts", ".tsx", ".js", ".jsx", ".mjs", ".cjs" }.Contains(ext)) continue;
                foreach (Match m in (python ? py : js).Matches(d.Display))
                {
                    string raw = m.Groups["path"].Value;
                    string directory = Path.GetDirectoryName(d.PathName);
                    if (python)
                    {
                        // Leading dots give relative depth: ".util" stays in the file's folder as
                        // "util", and "..util" becomes "../util". Without dots, as in "pkg.mod",
                        // resolution starts from p.Root as "pkg/mod".
                        int dots = raw.TakeWhile(c => c == '.').Count();
                        if (dots == 0) directory = p.Root;
                        raw = string.Join("", Enumerable.Repeat("../", Math.Max(0, dots - 1))) + raw.Substring(dots).Replace('.', '/');
                    }
                    if (raw.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || raw.Contains(":")) continue;
                    string basePath;
                    try { basePath = Path.GetFullPath(Path.Combine(directory, raw)); }
                    catch (Exception) { continue; }
                    // The first suffix that names a known document wins. For "./util" in src/a.ts,
                    // "" misses and ".ts" finds src/util.ts.
                    string[] suffixes = python ? new[] { ".py", Path.DirectorySeparatorChar + "__init__.py" }
                        : new[] { "", ".ts", ".tsx", ".js", ".jsx", ".mjs", ".cjs", Path.DirectorySeparatorChar + "index.ts", Path.DirectorySeparatorChar + "index.tsx", Path.DirectorySeparatorChar + "index.js", Path.DirectorySeparatorChar + "index.jsx" };
                    foreach (string suffix in suffixes)
                    {
                        SourceEdit target;
                        if (!byPath.TryGetValue(basePath + suffix, out target)) continue;
                        // A file that resolves to itself stops the search without adding a link.
                        if (target == d) break;
                        outgoing[d].Add(target); incoming[target].Add(d);
                        break;
                    }
                }
            }
        }
        public string Describe(SourceEdit doc)
        {
            List<RepoMap.Symbol> symbols = RepoMap.ExtractSymbols(doc);
            // Lists at most 10 names, sorted, or a dash when the set is empty.
            Func<HashSet<SourceEdit>, string> names = set => set.Count == 0 ? "—" : string.Join(", ", set.Select(project.Name).OrderBy(x => x).Take(10));
            return project.Name(doc) + "\n  선언   " + string.Join(", ", symbols.Take(12).Select(s => s.Name + "@" + s.Line)) + "\n  참조   " + names(outgoing[doc]) + "\n  이 파일을 참조   " + names(incoming[doc]);
        }
        public string Context(IEnumerable<SourceEdit> files)
        {
            StringBuilder sb = new StringBuilder();
            foreach (SourceEdit file in files)
            {
                string line = Describe(file);
                // The check runs before appending, so a failing file adds nothing. The whole call
                // throws once the UTF-8 size would pass 4200 bytes.
                if (Encoding.UTF8.GetByteCount(sb.ToString() + line + "\n") > 4200) throw new IOException("참고 파일 요약이 깁니다. 선택한 파일을 줄여 주세요.");
                sb.AppendLine(line);
            }
            return sb.ToString();
        }
    }
}
