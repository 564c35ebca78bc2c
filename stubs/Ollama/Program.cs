// Stand-in for the local Ollama server, used by GarneVia Code's tests and start script.
// It is NOT the real Ollama server: it runs no model and only answers /api/tags, /api/show and
// /api/chat on http://127.0.0.1:11434/ with replies computed from each request.
// Usage: mono Ollama.exe [model names...]   (runs until killed; prints "listening" when ready)

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Answers /api/tags from a model list set by the arguments or by a default list, and answers
/// /api/show and /api/chat only for listed local models. For chat, the reply is computed from the
/// text of the last user message: a non-null format gives the edit reply, a line reading exactly
/// 구조: gives a numbered plan, and anything else gives the chat summary. The reply is then streamed
/// piece by piece as NDJSON lines, ending with a done line that carries done_reason.
/// </summary>
class Program
{
    const string EditEnd = "\nOutput only a JSON object with one key named replacement.";
    const string EditCode = "\nSelected code: ";

    // Name -> true when the model is a remote (cloud) entry.
    static readonly List<KeyValuePair<string, bool>> Models = new List<KeyValuePair<string, bool>>();

    static void Main(string[] args)
    {
        if (args.Length > 0)
        {
            foreach (string name in args)
            {
                Models.Add(new KeyValuePair<string, bool>(name, name.EndsWith("cloud", StringComparison.OrdinalIgnoreCase)));
            }
        }
        else
        {
            // llama3 comes first so the client's reordering (GarneVia model first) is visible.
            Models.Add(new KeyValuePair<string, bool>("llama3:8b", false));
            Models.Add(new KeyValuePair<string, bool>("gpt-oss:120b-cloud", true));
            Models.Add(new KeyValuePair<string, bool>("GarneVia-Qwen3-4B:latest", false));
        }

        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:11434/");
        listener.Start();
        Console.WriteLine("listening");
        Console.Out.Flush();
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Handle(context));
        }
    }

    static void Handle(HttpListenerContext context)
    {
        HttpListenerResponse response = context.Response;
        try
        {
            string path = context.Request.Url.AbsolutePath;
            string method = context.Request.HttpMethod;
            if (method == "GET" && path == "/api/tags")
            {
                SendJson(response, 200, new Dictionary<string, object> { { "models", Models.Select(m => TagEntry(m.Key, m.Value)).ToList() } });
                return;
            }
            if (method == "POST" && (path == "/api/show" || path == "/api/chat"))
            {
                Dictionary<string, object> body;
                try
                {
                    string text;
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        text = reader.ReadToEnd();
                    }
                    body = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                }
                catch (Exception)
                {
                    body = null;
                }
                if (body == null)
                {
                    SendJson(response, 400, new Dictionary<string, object> { { "error", "invalid JSON body" } });
                    return;
                }
                if (path == "/api/show")
                {
                    Show(response, body);
                }
                else
                {
                    Chat(response, body);
                }
                return;
            }
            SendJson(response, 404, new Dictionary<string, object> { { "error", "not found" } });
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
        }
        finally
        {
            try
            {
                response.Close();
            }
            catch (Exception)
            {
            }
        }
    }

    static Dictionary<string, object> TagEntry(string name, bool remote)
    {
        // Size, modification time, digest and details are fixed or computed from the name only,
        // unlike Ollama, which reports them from the stored model.
        Dictionary<string, object> entry = new Dictionary<string, object>
        {
            { "name", name },
            { "model", name },
            { "modified_at", "2025-01-01T00:00:00Z" },
            { "size", remote ? 384 : 2500000000L },
            { "digest", Digest(name) },
            { "details", Details() }
        };
        if (remote)
        {
            entry["remote_model"] = Regex.Replace(name, "-?cloud$", "", RegexOptions.IgnoreCase);
            entry["remote_host"] = "https://ollama.com:443";
        }
        return entry;
    }

    static Dictionary<string, object> Details()
    {
        return new Dictionary<string, object>
        {
            { "format", "gguf" },
            { "family", "stub" },
            { "parameter_size", "4B" },
            { "quantization_level", "Q4_K_M" }
        };
    }

    static string Digest(string name)
    {
        using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
        {
            return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(name)).Select(b => b.ToString("x2")));
        }
    }

    // True only for models listed as local.
    static bool IsLocal(string name)
    {
        return Models.Any(m => m.Key == name && !m.Value);
    }

    static void Show(HttpListenerResponse response, Dictionary<string, object> body)
    {
        string model = body.ContainsKey("model") ? body["model"] as string : null;
        if (model == null || !IsLocal(model))
        {
            SendJson(response, 404, new Dictionary<string, object> { { "error", "model '" + model + "' not found" } });
            return;
        }
        // Ollama's show reply also carries the modelfile, template and parameters; this stub
        // returns only model_info and details.
        SendJson(response, 200, new Dictionary<string, object>
        {
            { "model_info", new Dictionary<string, object> { { "general.architecture", "stub" }, { "general.name", model }, { "stub.context_length", 4096 } } },
            { "details", Details() }
        });
    }

    static void Chat(HttpListenerResponse response, Dictionary<string, object> body)
    {
        string model = body.ContainsKey("model") ? body["model"] as string : null;
        // The request's stream field is ignored, so the reply is always streamed, unlike Ollama,
        // which returns a single JSON object when stream is false.
        response.StatusCode = 200;
        response.ContentType = "application/x-ndjson";
        response.SendChunked = true;
        Stream output = response.OutputStream;
        if (model == null || !IsLocal(model))
        {
            WriteLine(output, new Dictionary<string, object> { { "error", "model '" + model + "' not found" } });
            return;
        }

        List<Dictionary<string, object>> messages = new List<Dictionary<string, object>>();
        if (body.ContainsKey("messages") && body["messages"] is IEnumerable list)
        {
            foreach (object item in list)
            {
                if (item is Dictionary<string, object> message)
                {
                    messages.Add(message);
                }
            }
        }
        Dictionary<string, object> last = messages.LastOrDefault(m => Text(m, "role") == "user");
        string prompt = last == null ? "" : Text(last, "content");

        string reply;
        // Any non-null format selects edit mode here, whereas in Ollama format only constrains the
        // output to JSON or a given schema.
        if (body.ContainsKey("format") && body["format"] != null)
        {
            reply = EditReply(prompt);
        }
        else if (prompt.Replace("\r", "").Split('\n').Any(l => l == "구조:"))
        {
            reply = PlanReply(prompt);
        }
        else
        {
            int history = messages.Count(m => Text(m, "role") != "system") - (last == null ? 0 : 1);
            reply = ChatReply(prompt, history);
        }

        string reason = "stop";
        int limit = -1;
        if (body.ContainsKey("options") && body["options"] is Dictionary<string, object> options && options.ContainsKey("num_predict"))
        {
            try
            {
                limit = Convert.ToInt32(options["num_predict"]);
            }
            catch (Exception)
            {
                limit = -1;
            }
        }
        // Here num_predict caps the characters of the finished reply, backing off one if the cut
        // would split a surrogate pair, while Ollama counts generated tokens.
        if (limit >= 0 && reply.Length > limit)
        {
            int cut = limit;
            if (cut > 0 && char.IsHighSurrogate(reply[cut - 1]))
            {
                cut--;
            }
            reply = reply.Substring(0, cut);
            reason = "length";
        }

        foreach (Match piece in Regex.Matches(reply, @"\s*\S+\s*|\s+"))
        {
            WriteLine(output, Piece(model, piece.Value, false));
            Thread.Sleep(10);
        }
        Dictionary<string, object> done = Piece(model, "", true);
        done["done_reason"] = reason;
        WriteLine(output, done);
    }

    static Dictionary<string, object> Piece(string model, string content, bool done)
    {
        return new Dictionary<string, object>
        {
            { "model", model },
            { "created_at", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") },
            { "message", new Dictionary<string, object> { { "role", "assistant" }, { "content", content } } },
            { "done", done }
        };
    }

    static string Text(Dictionary<string, object> map, string key)
    {
        return map.ContainsKey(key) && map[key] is string s ? s : "";
    }

    // Edit mode: apply every "old -> new" pair named in the task to the selected code.
    static string EditReply(string prompt)
    {
        string task = prompt;
        string code = "";
        int start = prompt.StartsWith("Task: ") ? 6 : 0;
        int codeAt = prompt.IndexOf(EditCode, start, StringComparison.Ordinal);
        if (codeAt >= 0)
        {
            task = prompt.Substring(start, codeAt - start);
            int from = codeAt + EditCode.Length;
            int end = prompt.LastIndexOf(EditEnd, StringComparison.Ordinal);
            code = end >= from ? prompt.Substring(from, end - from) : prompt.Substring(from);
        }
        string result = code;
        foreach (Match pair in Regex.Matches(task, @"(\S+)\s*->\s*(\S+)"))
        {
            string before = Unquote(pair.Groups[1].Value, true);
            string after = Unquote(pair.Groups[2].Value, false);
            if (before.Length > 0)
            {
                result = result.Replace(before, after);
            }
        }
        return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "replacement", result } });
    }

    // Takes the quoted part of a word such as `name`로 or "name", or the word itself without
    // stray quotes. The old name is read from its end, the new name from its start.
    static string Unquote(string word, bool fromEnd)
    {
        const string quotes = "\"'`";
        Match quoted = fromEnd
            ? Regex.Match(word, "([\"'`])([^\"'`]*)\\1$")
            : Regex.Match(word, "^([\"'`])([^\"'`]*)\\1");
        if (quoted.Success)
        {
            return quoted.Groups[2].Value;
        }
        return word.Trim(quotes.ToCharArray());
    }

    // Planning mode: one step per file block after "구조:", then a verification step.
    static string PlanReply(string prompt)
    {
        string[] lines = prompt.Replace("\r", "").Split('\n');
        string goal = "";
        foreach (string line in lines)
        {
            if (line.StartsWith("목표: "))
            {
                goal = line.Substring(4).Trim();
                break;
            }
        }
        if (goal.Length > 40)
        {
            goal = goal.Substring(0, 40) + "…";
        }
        if (goal.Length == 0)
        {
            goal = "목표";
        }
        int structure = Array.IndexOf(lines, "구조:");
        StringBuilder sb = new StringBuilder();
        int step = 0;
        for (int i = structure + 1; i < lines.Length; i++)
        {
            string line = lines[i];
            if (line.Trim().Length == 0 || char.IsWhiteSpace(line[0]))
            {
                continue;
            }
            step++;
            sb.Append(step).Append(". ").Append(line.Trim()).Append(" 수정: ").Append(goal).Append("에 맞게 변경\n");
        }
        step++;
        sb.Append(step).Append(". 변경한 파일을 빌드·테스트로 검증");
        return sb.ToString();
    }

    // Chat mode: quote the first line, count earlier messages and attached code lines.
    static string ChatReply(string prompt, int history)
    {
        string[] lines = prompt.Replace("\r", "").Split('\n');
        int attached = 0;
        for (int i = 1; i < lines.Length; i++)
        {
            if (lines[i].StartsWith("참고 파일 ") && lines[i - 1].Length == 0)
            {
                attached = lines.Length - i - 1;
                if (attached > 0 && lines[lines.Length - 1].Length == 0)
                {
                    attached--;
                }
                break;
            }
        }
        return "질문 \"" + lines[0] + "\" 을 받았습니다. 이전 대화 " + history + "개, 첨부 코드 " + attached + "줄.";
    }

    static void SendJson(HttpListenerResponse response, int status, object value)
    {
        byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = data.Length;
        response.OutputStream.Write(data, 0, data.Length);
    }

    static void WriteLine(Stream output, object value)
    {
        byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value) + "\n");
        output.Write(data, 0, data.Length);
        output.Flush();
    }
}
