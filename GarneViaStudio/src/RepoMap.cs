/*
 * Turns source text into compact evidence for a question. LineDiff trims the common head and tail
 * of two texts and yields only removed and added lines, using an LCS table when it fits. RepoMap
 * pulls declarations out of each document with per-language regular expressions chosen by file
 * extension. Build lists them per file under a UTF-8 byte budget, and RankRelevant reuses the same
 * extraction as a bonus on top of a BM25-style score built from Tokenize's query terms. Nothing is
 * shared between calls except the compiled, read-only patterns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>라인 단위 비교용 LCS diff. 표가 과도하게 크면 LCS 없이 삭제 우선으로 비교.</summary>
internal static class LineDiff
{
    /// <summary>old 파일을 한 줄씩 비교해 유사 포맷 diff 행을 lazy하게 내보낸다.</summary>
    public static IEnumerable<string> Rows(string a, string b)
    {
        // Splitting on '\n' alone keeps any '\r' at the end of a line; two equal texts, including
        // two empty ones, produce no rows.
        var aa = a.Split('\n'); var bb = b.Split('\n');
        int ia = 0, ib = 0, na = aa.Length, nb = bb.Length;
        // Shared head and tail lines are skipped first so the table only covers the changed
        // middle; both indexes move together here, so ja always equals jb, which is why oa can
        // offset both texts.
        while (ia < na && ib < nb && aa[ia] == bb[ib]) { ia++; ib++; }
        int ja = ia, jb = ib;
        while (na > ja && nb > jb && aa[na - 1] == bb[nb - 1]) { na--; nb--; }
        if (ja == na && jb == nb) yield break;
        int m = na - ja, k = nb - jb, oa = ja;
        int[,] L = null;
        // The table is built only when it stays within about 1.2 million cells and each side is
        // under 4000 lines; otherwise L stays null and the walk below emits deletions before
        // insertions.
        if ((long)(m + 1) * (k + 1) <= 1200000 && m < 4000 && k < 4000)
        {
            L = new int[m + 1, k + 1];
            // Filled from the end backwards, so L[i,j] holds the LCS length of the middle lines
            // from i and j onward.
            for (int i = m - 1; i >= 0; i--)
                for (int j = k - 1; j >= 0; j--)
                    L[i, j] = aa[i + oa] == bb[j + oa] ? 1 + L[i + 1, j + 1]
                              : Math.Max(L[i + 1, j], L[i, j + 1]);
        }
        // Only changed lines are yielded, each with its 1-based line number in its own text; equal
        // lines are consumed silently.
        while (ia < na || ib < nb)
        {
            if (ia < na && ib < nb && aa[ia] == bb[ib]) { ia++; ib++; continue; }
            // A deletion is chosen when the new side is exhausted, when there is no table, or when
            // dropping the old line keeps at least as long a common subsequence, so ties favour
            // '-'. Example: x/y/z against x/q/z trims to y vs q, both table moves are 0, giving '-
            // 2   y' then '+ 2   q'.
            if (ia < na && (ib == nb || L == null || L[ia - ja + 1, ib - jb] >= L[ia - ja, ib - jb + 1]))
                yield return "- " + (ia + 1) + "   " + aa[ia++];
            else
                yield return "+ " + (ib + 1) + "   " + bb[ib++];
        }
    }
}

/// <summary>각 소스에서 Repo Map 증거를 만든다.</summary>
internal static class RepoMap
{
    /// <summary>
    /// Each pattern has a 150 ms match timeout; a slower match throws RegexMatchTimeoutException,
    /// which ExtractSymbols does not catch. Group 1 is the kind keyword and group 2 the type name.
    /// </summary>
    static readonly Regex CsDecl = new Regex(
        @"^\s*(?:public|private|protected|internal|static|sealed|abstract|partial|async|override|virtual|\s)*\b(class|struct|interface|enum|record)\s+([A-Za-z_]\w*)", RegexOptions.Compiled, TimeSpan.FromMilliseconds(150));
    /// <summary>
    /// Needs leading whitespace or modifiers, a return-type token other than return or await (so a
    /// statement that returns or awaits a call is no declaration), a name and a parameter list of
    /// up to 80 characters without ')'; a line like 'else if (ready)' captures 'if' as the name,
    /// which IsControlKeyword rejects.
    /// </summary>
    static readonly Regex CsMethod = new Regex(
        @"^\s*(?:public|private|protected|internal|static|async|override|virtual|extern|unsafe|\s)+(?!(?:return|await)\s)[\w<>\[\],\.\?]+\s+([A-Za-z_]\w*)\s*\(([^)]{0,80})\)", RegexOptions.Compiled, TimeSpan.FromMilliseconds(150));
    static readonly Regex JsDecl = new Regex(
        @"^\s*(?:export\s+(?:default\s+)?)?(?:async\s+)?(function|class|interface|type)\s+([A-Za-z_$][\w$]*)", RegexOptions.Compiled, TimeSpan.FromMilliseconds(150));
    static readonly Regex JsArrow = new Regex(
        @"^\s*(?:export\s+)?(?:const|let|var)\s+([A-Za-z_$][\w$]*)\s*=\s*(?:async\s+)?(?:\([^)]*\)|[A-Za-z_$][\w$]*)\s*=>", RegexOptions.Compiled, TimeSpan.FromMilliseconds(150));
    /// <summary>
    /// Group 1 captures indentation and group 4 the text after the name; only groups 2 and 3 are
    /// used.
    /// </summary>
    static readonly Regex PyDecl = new Regex(
        @"^(\s*)(?:async\s+)?(def|class)\s+([A-Za-z_]\w*)\s*([(\(:][^\r\n]{0,60})?", RegexOptions.Compiled, TimeSpan.FromMilliseconds(150));
    static readonly Regex GoDecl = new Regex(
        @"^\s*(func|type)\s+(?:\([^)]*\)\s*)?([A-Za-z_]\w*)", RegexOptions.Compiled, TimeSpan.FromMilliseconds(150));
    static readonly Regex RsDecl = new Regex(
        @"^\s*(?:pub(?:\([^)]*\))?\s+)?(?:async\s+)?(fn|struct|enum|trait|impl)\s+([A-Za-z_]\w*)", RegexOptions.Compiled, TimeSpan.FromMilliseconds(150));

    public sealed class Symbol
    {
        /// <summary>
        /// Line is 1-based; the Signature format depends on which language branch produced the
        /// symbol.
        /// </summary>
        public int Line; public string Kind, Name, Signature;
    }

    public static List<Symbol> ExtractSymbols(SourceEdit doc)
    {
        var res = new List<Symbol>();
        string ext = Path.GetExtension(doc.PathName).ToLowerInvariant();
        var lines = doc.Display.Split('\n');
        // Stops after 45 symbols, so long files only contribute their earliest declarations.
        for (int i = 0; i < lines.Length && res.Count < 45; i++)
        {
            string s = lines[i];
            // Lines under 4 or over 260 characters are skipped, which also bounds the regex work
            // per line.
            if (s.Length < 4 || s.Length > 260) continue;
            string t = s.TrimStart();
            // The '#' test applies to every language, so it also skips C# preprocessor lines as
            // well as Python comments.
            if (t.StartsWith("//") || t.StartsWith("#") || t.StartsWith("*") || t.StartsWith("/*")) continue; // 댓글 제외
            if (ext == ".cs" || ext == ".java" || ext == ".kt")
            {
                // A type declaration wins; the method pattern is tried only when the line declares
                // no type.
                var m = CsDecl.Match(s);
                if (m.Success)
                    res.Add(new Symbol { Line = i + 1, Kind = m.Groups[1].Value, Name = m.Groups[2].Value, Signature = t.Substring(0, Math.Min(90, t.Length)) });
                else
                {
                    var mm = CsMethod.Match(s);
                    if (mm.Success && !IsControlKeyword(mm.Groups[1].Value))
                        res.Add(new Symbol { Line = i + 1, Kind = "method", Name = mm.Groups[1].Value, Signature = mm.Groups[1].Value + "(" + mm.Groups[2].Value.Trim() + ")" });
                }
            }
            else if (ext == ".js" || ext == ".ts" || ext == ".jsx" || ext == ".tsx" || ext == ".mjs" || ext == ".cjs")
            {
                var m = JsDecl.Match(s);
                if (m.Success) res.Add(new Symbol { Line = i + 1, Kind = m.Groups[1].Value, Name = m.Groups[2].Value, Signature = m.Groups[1].Value + " " + m.Groups[2].Value });
                else
                {
                    var a = JsArrow.Match(s);
                    if (a.Success) res.Add(new Symbol { Line = i + 1, Kind = "fn", Name = a.Groups[1].Value, Signature = a.Groups[1].Value + " =>" });
                }
            }
            else if (ext == ".py")
            {
                var m = PyDecl.Match(s);
                if (m.Success) res.Add(new Symbol { Line = i + 1, Kind = m.Groups[2].Value, Name = m.Groups[3].Value, Signature = m.Groups[2].Value + " " + m.Groups[3].Value });
            }
            else if (ext == ".go")
            {
                var m = GoDecl.Match(s);
                if (m.Success) res.Add(new Symbol { Line = i + 1, Kind = m.Groups[1].Value, Name = m.Groups[2].Value, Signature = m.Groups[1].Value + " " + m.Groups[2].Value });
            }
            else if (ext == ".rs")
            {
                var m = RsDecl.Match(s);
                if (m.Success) res.Add(new Symbol { Line = i + 1, Kind = m.Groups[1].Value, Name = m.Groups[2].Value, Signature = m.Groups[1].Value + " " + m.Groups[2].Value });
            }
        }
        // Files with any other extension return an empty list.
        return res;
    }

    /// <summary>if/for 등 제어문이 메서드 패턴에 잡히는 것 제외.</summary>
    static bool IsControlKeyword(string name)
    {
        return name == "if" || name == "for" || name == "foreach" || name == "while"
            || name == "switch" || name == "catch" || name == "using" || name == "lock" || name == "return";
    }

    /// <summary>Repo Map을 만든다. maxBytes 초과 시 중단.</summary>
    public static string Build(Project project, int maxBytes)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# Repository Map (" + project.Branch + ", " + project.Docs.Count + " files)");
        // The header's byte size is charged against the budget before any file line.
        int left = maxBytes - Encoding.UTF8.GetByteCount(sb.ToString());
        // Files are listed in case-insensitive name order, so the budget cuts off the
        // alphabetically last files.
        foreach (var d in project.Docs.OrderBy(d2 => project.Name(d2), StringComparer.OrdinalIgnoreCase))
        {
            string name = project.Name(d).Replace('\\', '/');
            var syms = ExtractSymbols(d);
            var line = new StringBuilder();
            line.Append("- ").Append(name);
            if (syms.Count > 0)
            {
                line.Append(": ");
                // At most 12 symbols are printed per file as Name(Lline), with ', ...' marking the
                // rest.
                line.Append(string.Join(", ", syms.Take(12).Select(s => s.Name + "(L" + s.Line + ")")));
                if (syms.Count > 12) line.Append(", ...");
            }
            line.AppendLine();
            string l = line.ToString();
            int b = Encoding.UTF8.GetByteCount(l);
            // A line is added only if at least 120 bytes remain after it; that reserve holds the
            // cut-off notice, and the loop stops at the first line that does not fit even if later
            // lines are shorter. Example: with 600 bytes left, a 500-byte line would leave 100, so
            // the map ends there.
            if (left - b < 120) { sb.AppendLine("... (Repo Map 예산 한도 도달)"); break; }
            sb.Append(l);
            left -= b;
        }
        return sb.ToString();
    }

    /// <summary>BM25 토큰화. 한글/영문/숫자 식별자 분해(camelCase, snake_case).</summary>
    public static string[] Tokenize(string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return new string[0];
        // Runs of letters, digits and underscores form raw words; punctuation and spaces separate
        // them.
        var raw = Regex.Matches(query, @"[\p{L}\p{N}_]+").Cast<Match>().Select(m => m.Value).ToList();
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Example: 'parseHTTPResponse_v2' adds 'parsehttpresponse_v2', 'parsehttpresponse', 'v2',
        // 'parse', 'http' and 'response'; one-character pieces such as 'v' are dropped.
        foreach (var r in raw)
        {
            // 2글자 이상 한글·영문·숫자 식별자 모두 인덱스
            if (r.Length >= 2) set.Add(r.ToLowerInvariant());
            // '_' 분할 (보조 인덱스)
            foreach (var sub in r.Split('_'))
            {
                // The camelCase split matches only ASCII letters, digits and runs of two or more
                // Hangul syllables; words in other scripts are indexed only whole.
                if (sub.Length >= 2) set.Add(sub.ToLowerInvariant());
                // camelCase 또는 연속 대문자(ABCd) 분해
                foreach (Match m in Regex.Matches(sub, @"[A-Z]?[a-z]+|[A-Z]+(?![a-z])|[0-9]+|[가-힣]{2,}"))
                    if (m.Value.Length >= 2) set.Add(m.Value.ToLowerInvariant());
            }
        }
        // The set ignores case, so duplicates collapse, and at most 20 tokens are returned.
        return set.Take(20).ToArray();
    }

    /// <summary>BM25 기반 유사 문서/라인 랭킹. 파라미터 k1=1.2, b=0.75.</summary>
    public static List<Project.Hit> RankRelevant(Project project, string query, int topK)
    {
        var tokens = Tokenize(query).Take(20).ToArray();
        var results = new List<Project.Hit>();
        // No tokens or no documents gives an empty list.
        if (tokens.Length == 0 || project.Docs.Count == 0) return results;
        int N = project.Docs.Count;
        // df counts, per token, the documents whose text or relative name contains it as a
        // case-insensitive substring, not as a whole word.
        var df = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in tokens) df[t] = 0;
        // Doc-level DF & average length
        var texts = new List<string>(N);
        var names = new List<string>(N);
        double totalLen = 0;
        for (int i = 0; i < N; i++)
        {
            string text = project.Docs[i].Display;
            string rel = project.Name(project.Docs[i]);
            texts.Add(text); names.Add(rel);
            totalLen += Math.Max(1, text.Length);
            foreach (var t in tokens)
            {
                if (text.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    rel.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) df[t]++;
            }
        }
        // Each document counts as at least one character, so avgl is never zero and the length
        // ratio below stays finite.
        double avgl = totalLen / Math.Max(1, N);
        // BM25 per-document
        for (int i = 0; i < N; i++)
        {
            var doc = project.Docs[i];
            string text = texts[i], rel = names[i];
            double score = 0;
            int bestLine = 1, bestStart = 0, bestLen = 0;
            string bestText = "관련 파일";
            int bestLineHits = 0;
            // 파일명에 토큰이 있으면 가산, 본문 빈도는 BM25 점수로 합산
            foreach (var t in tokens)
            {
                int dft = df[t];
                if (dft == 0) continue;
                // The +1 keeps idf positive even for a token found in every document. Example:
                // N=10, df=2 gives ln(8.5/2.5+1)=ln 4.4≈1.48.
                double idf = Math.Log((N - dft + 0.5) / (dft + 0.5) + 1.0);
                // A token in the relative path adds 4.5 times its idf, even when the body never
                // contains it.
                if (rel.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) score += idf * 4.5;
                int hits = 0, start = 0;
                // Occurrences are counted without overlap and capped at 25, limiting how much one
                // repeated token can add.
                while (hits < 25 && (start = text.IndexOf(t, start, StringComparison.OrdinalIgnoreCase)) >= 0)
                { hits++; start += t.Length; }
                if (hits == 0) continue;
                // Term frequency is saturated and scaled by document length. Example: 3 hits in a
                // document of average length give 6.6/4.2≈1.57, adding about 2.33 with the idf
                // above.
                double atf = hits * 2.2 / (hits + 1.2 * (0.25 + 0.75 * (text.Length / avgl)));
                score += idf * atf;
            }
            // Documents with no match in name or body are left out.
            if (score <= 0) continue;
            // 선언 보너스 + 라인별 매칭 최대 라인
            var syms = ExtractSymbols(doc);
            // Each extracted symbol whose name contains any token adds 3, once per symbol.
            foreach (var sym in syms) if (tokens.Any(t => sym.Name.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0)) score += 3.0;
            // 최대 매칭 라인(최대 130 문자)
            int lineNo = 0;
            // Walks the text line by line and counts how many distinct tokens appear within each
            // line's span.
            for (int s = 0; s < text.Length;)
            {
                int e = text.IndexOf('\n', s); if (e < 0) e = text.Length;
                int lineLen = e - s;
                int hits = 0;
                for (int k = 0; k < tokens.Length; k++)
                {
                    if (text.IndexOf(tokens[k], s, lineLen, StringComparison.OrdinalIgnoreCase) >= 0) hits++;
                }
                if (hits > bestLineHits)
                {
                    bestLineHits = hits; bestLine = lineNo + 1;
                    bestStart = s; bestLen = lineLen;
                    bestText = text.Substring(s, Math.Min(130, lineLen));
                }
                s = e + 1; lineNo++;
            }
            // Start and Length are character offsets of the best line in the document text; the
            // score is stored in integer hundredths, so 2.33 becomes 233.
            results.Add(new Project.Hit { Doc = doc, Relative = rel, Line = bestLine, Start = bestStart, Length = bestLen, Text = bestText, Score = (int)Math.Round(score * 100) });
        }
        // Equal scores keep document order, since OrderByDescending is stable.
        return results.OrderByDescending(h => h.Score).Take(topK).ToList();
    }
}
