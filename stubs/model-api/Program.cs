// Stand-in for the Anthropic Messages API (POST /v1/messages), which can't be had here. The real Claude Code CLI
// is pointed at it with ANTHROPIC_BASE_URL. Every answer is computed from the request: text made from the last
// user message, a tool_use block when the prompt asks for that work, then text once the tool_result comes back.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

int port = int.Parse(args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("MODEL_API_PORT") ?? "8790");
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"http://127.0.0.1:{port}");
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Serve(context));
}

static async Task Serve(HttpListenerContext context)
{
    var response = context.Response;
    try
    {
        if (context.Request.HttpMethod != "POST" || context.Request.Url!.AbsolutePath != "/v1/messages")
        {
            await Json(response, 404, Error("not_found_error", "No such path: " + context.Request.HttpMethod + " " + context.Request.Url!.AbsolutePath));
            return;
        }
        JsonNode request;
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            request = JsonNode.Parse(await reader.ReadToEndAsync())!;
        var blocks = Answer.For(request);
        int input = Answer.Tokens(request["messages"]!.ToJsonString()) + Answer.Tokens(request["system"]?.ToJsonString() ?? "");
        int output = blocks.Sum(b => Answer.Tokens(b.ToJsonString()));
        string stop = blocks.Any(b => (string?)b["type"] == "tool_use") ? "tool_use" : "end_turn";
        string model = (string?)request["model"] ?? "stand-in";
        string id = "msg_" + Guid.NewGuid().ToString("N");
        if (request["stream"]?.GetValue<bool>() != true)
        {
            await Json(response, 200, new JsonObject
            {
                ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = model, ["content"] = new JsonArray(blocks.ToArray()),
                ["stop_reason"] = stop, ["stop_sequence"] = null, ["usage"] = Usage(input, output),
            });
            return;
        }
        response.ContentType = "text/event-stream";
        response.SendChunked = true;
        var sse = response.OutputStream;
        async Task Send(string name, JsonObject data)
        {
            // "type" leads, as the service sends it.
            var typed = new JsonObject { ["type"] = name };
            foreach (var (key, value) in data.ToList()) { data.Remove(key); typed[key] = value; }
            var bytes = Encoding.UTF8.GetBytes($"event: {name}\ndata: {typed.ToJsonString()}\n\n");
            await sse.WriteAsync(bytes);
            await sse.FlushAsync();
        }
        await Send("message_start", new JsonObject { ["message"] = new JsonObject
        {
            ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = model, ["content"] = new JsonArray(),
            ["stop_reason"] = null, ["stop_sequence"] = null, ["usage"] = Usage(input, 1),
        } });
        for (int i = 0; i < blocks.Count; i++)
        {
            var block = blocks[i];
            bool tool = (string?)block["type"] == "tool_use";
            var start = tool ? new JsonObject { ["type"] = "tool_use", ["id"] = block["id"]!.DeepClone(), ["name"] = block["name"]!.DeepClone(), ["input"] = new JsonObject() }
                : new JsonObject { ["type"] = "text", ["text"] = "" };
            await Send("content_block_start", new JsonObject { ["index"] = i, ["content_block"] = start });
            // Pieces of a word or line at a time, paced so an interrupt can land mid-answer.
            string whole = tool ? block["input"]!.ToJsonString() : (string)block["text"]!;
            foreach (Match piece in Regex.Matches(whole, tool ? @"[\s\S]{1,40}" : @"\S*\s*"))
            {
                if (piece.Length == 0) continue;
                await Send("content_block_delta", new JsonObject { ["index"] = i, ["delta"] = tool
                    ? new JsonObject { ["type"] = "input_json_delta", ["partial_json"] = piece.Value }
                    : new JsonObject { ["type"] = "text_delta", ["text"] = piece.Value } });
                await Task.Delay(30);
            }
            await Send("content_block_stop", new JsonObject { ["index"] = i });
        }
        await Send("message_delta", new JsonObject { ["delta"] = new JsonObject { ["stop_reason"] = stop, ["stop_sequence"] = null }, ["usage"] = new JsonObject { ["output_tokens"] = output } });
        await Send("message_stop", new JsonObject());
        response.Close();
    }
    catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException)
    {
        // The client went away mid-answer (an interrupted turn): nothing is left to answer.
    }
    catch (Exception e)
    {
        try { await Json(response, 400, Error("invalid_request_error", e.Message)); } catch (Exception) { }
    }
}

static JsonObject Usage(int input, int output) => new() { ["input_tokens"] = input, ["output_tokens"] = output, ["cache_creation_input_tokens"] = 0, ["cache_read_input_tokens"] = 0 };

static JsonObject Error(string type, string message) => new() { ["type"] = "error", ["error"] = new JsonObject { ["type"] = type, ["message"] = message } };

static async Task Json(HttpListenerResponse response, int status, JsonNode body)
{
    var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
    response.StatusCode = status;
    response.ContentType = "application/json";
    response.ContentLength64 = bytes.Length;
    await response.OutputStream.WriteAsync(bytes);
    response.Close();
}

/// <summary>The few rules an answer is made by, all read off the request.</summary>
static class Answer
{
    /// <summary>Roughly four characters a token, as the real service counts plain text.</summary>
    public static int Tokens(string text) => Math.Max(1, text.Length / 4);

    public static List<JsonNode> For(JsonNode request)
    {
        var messages = request["messages"]!.AsArray();
        // The CLI also sends messages of its own with the role "system"; the person's turn is the last user message.
        var last = messages.Last(m => (string?)m!["role"] == "user")!;
        var content = last["content"] as JsonArray ?? [];
        var tools = (request["tools"] as JsonArray ?? []).Select(t => (string?)t!["name"]).ToHashSet();
        string system = string.Join("\n", new[] { request["system"] }.Concat(messages.Where(m => (string?)m!["role"] == "system").Select(m => m!["content"]))
            .SelectMany(c => c is JsonArray blocks ? blocks.Select(b => (string?)b!["text"]) : [(string?)c]));
        // A tool's result came back: say what it gave.
        if (content.FirstOrDefault(b => (string?)b!["type"] == "tool_result") is { } result)
        {
            var asked = (messages.LastOrDefault(m => (string?)m!["role"] == "assistant")?["content"] as JsonArray)?.FirstOrDefault(b => (string?)b!["type"] == "tool_use");
            string name = (string?)asked?["name"] ?? "The tool";
            string said = result["content"] is JsonArray parts ? string.Join("\n", parts.Select(p => (string?)p!["text"])) : (string?)result["content"] ?? "";
            string first = said.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "nothing";
            // A loaded tool schema is not an answer: the work it was loaded for follows.
            if (name != "ToolSearch")
                return [Text(result["is_error"]?.GetValue<bool>() == true ? $"{name} did not go through: {Cap(first, 200)}" : $"{name} is done: {Cap(first, 200)}")];
        }
        // The CLI puts its own reminders beside the person's words; the words are the last user text that isn't one.
        var texts = messages.Where(m => (string?)m!["role"] == "user" && !(m["content"] is JsonArray c && c.Any(b => (string?)b!["type"] == "tool_result"))).Reverse()
            .SelectMany(m => m!["content"] is JsonArray b ? b.Where(x => (string?)x!["type"] == "text").Select(x => (string)x!["text"]!).Reverse() : [(string)m["content"]!]);
        string ask = texts.FirstOrDefault(t => !t.TrimStart().StartsWith('<')) ?? "";
        // A tool the CLI holds back ("deferred") is loaded through ToolSearch first.
        bool Has(string name) => tools.Contains(name) || tools.Contains("ToolSearch") && Regex.IsMatch(system, $@"^{name}$", RegexOptions.Multiline);
        JsonNode Use(string name, JsonObject input) => tools.Contains(name) ? Tool(name, input) : Tool("ToolSearch", new JsonObject { ["query"] = "select:" + name });
        string folder = Regex.Match(system, @"working directory: (\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
        string File(string name) => Path.IsPathRooted(name) || folder.Length == 0 ? name : Path.Combine(folder, name);
        var fileName = Regex.Match(ask, @"[\w./-]+\.[A-Za-z0-9]{1,5}\b");
        if (Has("ExitPlanMode") && system.Contains("Plan mode is active"))
            return [Use("ExitPlanMode", new JsonObject { ["plan"] = "1. " + Cap(Line(ask), 300) })];
        // A tool an MCP server offers, named in the ask by its own name, is called with the quoted values the ask gives it.
        var offered = tools.Concat(Regex.Matches(system, @"^mcp__\S+$", RegexOptions.Multiline).Select(m => m.Value));
        if (offered.FirstOrDefault(t => t!.StartsWith("mcp__") && Regex.IsMatch(ask, $@"\b{Regex.Escape(t.Split("__")[^1])}\b")) is { } mcp)
        {
            var input = new JsonObject();
            foreach (Match pair in Regex.Matches(ask, @"(\w+)\s+""([^""]*)"""))
                input[pair.Groups[1].Value] = pair.Groups[2].Value;
            return [Use(mcp, input)];
        }
        if (Has("Bash") && Regex.Match(ask, @"\brun\b[^`]*`([^`]+)`", RegexOptions.IgnoreCase) is { Success: true } command)
            return [Use("Bash", new JsonObject { ["command"] = command.Groups[1].Value, ["description"] = "Run " + command.Groups[1].Value })];
        if (Has("Edit") && fileName.Success && Regex.Match(ask, @"\b(?:replace|change)\s+""([^""]+)""\s+(?:with|to)\s+""([^""]*)""", RegexOptions.IgnoreCase) is { Success: true } edit)
            return [Use("Edit", new JsonObject { ["file_path"] = File(fileName.Value), ["old_string"] = edit.Groups[1].Value, ["new_string"] = edit.Groups[2].Value })];
        if (Has("Write") && fileName.Success && Regex.IsMatch(ask, @"\b(write|create|save)\b", RegexOptions.IgnoreCase))
        {
            string body = Regex.Match(ask, @"""([^""]*)""") is { Success: true } quoted ? quoted.Groups[1].Value : Line(ask);
            return [Use("Write", new JsonObject { ["file_path"] = File(fileName.Value), ["content"] = body + "\n" })];
        }
        if (Has("Read") && fileName.Success && Regex.IsMatch(ask, @"\b(read|show|open)\b", RegexOptions.IgnoreCase))
            return [Use("Read", new JsonObject { ["file_path"] = File(fileName.Value) })];
        if (Regex.Match(ask, @"\bcount\b.*?\bfrom\s+(\d+)\s+to\s+(\d+)", RegexOptions.IgnoreCase) is { Success: true } count)
        {
            int from = int.Parse(count.Groups[1].Value), to = Math.Min(int.Parse(count.Groups[2].Value), from + 10000);
            return [Text(string.Join("\n", Enumerable.Range(from, Math.Max(0, to - from + 1))))];
        }
        // A system prompt that shows the JSON object it wants gets that object, each field made from the ask.
        if (Regex.Match(system, @"\{\s*""\w+"":[\s\S]*\}") is { Success: true } shape)
        {
            var answer = new JsonObject();
            foreach (Match field in Regex.Matches(shape.Value, @"""(\w+)""\s*:\s*([\[""])"))
                answer[field.Groups[1].Value] = field.Groups[2].Value == "[" ? new JsonArray("Yes", "Not now") : field.Groups[1].Value == "text" ? Cap(Line(ask), 400) : "Go on?";
            return [Text(answer.ToJsonString())];
        }
        // A system prompt that wants a commit message's summary line gets one within its length, naming the diff's files.
        if (Regex.Match(system, @"summary line of at most (\d+) characters") is { Success: true } summary)
            return [Text(Cap("Change " + string.Join(", ", Regex.Matches(ask, @"^diff --git a/(\S+)", RegexOptions.Multiline).Select(m => m.Groups[1].Value).Distinct()), int.Parse(summary.Groups[1].Value) - 1))];
        return [Text("On \"" + Cap(Line(ask), 300) + "\": understood.")];
    }

    static string Line(string text) => Regex.Replace(text, @"\s+", " ").Trim();

    static string Cap(string text, int max) => text.Length <= max ? text : text[..max] + "…";

    static JsonNode Text(string text) => new JsonObject { ["type"] = "text", ["text"] = text };

    static JsonNode Tool(string name, JsonObject input) => new JsonObject { ["type"] = "tool_use", ["id"] = "toolu_" + Guid.NewGuid().ToString("N")[..24], ["name"] = name, ["input"] = input };
}
