using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorledor.Work;

/// <summary>
/// The session title tool. It is offered to a run through one MCP server of the shell's
/// own, under the very name the CLI itself declares for <c>set_session_title</c>, so the
/// model calls it as it would have and its allowance applies without a special case.
/// The shell answers that server's JSON-RPC messages itself: a call hands the title to
/// the given callback and is answered as soon as that returns.
/// </summary>
public static class SessionTools
{
    /// <summary>
    /// The tool's full name in SetTitle is "mcp__" + Server + "__" + the tool's own name, so
    /// renaming the server means changing SetTitle, and renaming the tool means changing SetTitle,
    /// Tools and the check in AnswerAsync.
    /// </summary>
    public const string Server = "ccd_session_mgmt";
    public const string SetTitle = "mcp__ccd_session_mgmt__set_session_title";

    /// <summary>The id the CLI's requests for this server carry: the server's own name.</summary>
    public const string Callback = Server;

    /// <summary>The exact <c>--mcp-config</c> argument: the single server whose tool is
    /// offered under the name the CLI itself declares.</summary>
    public static string McpConfig => JsonSerializer.Serialize(new
    {
        mcpServers = new Dictionary<string, object> { [Server] = new { type = "sdk", name = Server } },
    });

    /// <summary>
    /// The allowed name must be the prefixed form, because that is the name the run sees, not the
    /// bare one the server lists.
    /// </summary>
    public static IEnumerable<string> Arguments => ["--mcp-config", McpConfig, "--allowedTools", SetTitle];

    /// <summary>
    /// Answer one JSON-RPC message: the handshake, the tool list and a call of the one tool.
    /// A call of any other tool, or one whose title could not be set, is answered as a tool
    /// error the model reads; any other method gets a method-not-found error when it
    /// carries an id, and an empty result when it does not.
    /// </summary>
    public static async Task<object> AnswerAsync(JsonElement message, Func<string, string, Task<string>> setTitle)
    {
        var hasId = message.TryGetProperty("id", out var id);
        // Cloned so the id can still be used after the document the message was parsed from is
        // disposed.
        var replyId = hasId ? id.Clone() : (object?)null;
        message.TryGetProperty("params", out var p);
        switch (Transcripts.Str(message, "method"))
        {
            case "initialize":
                return Rpc(replyId, new
                {
                    protocolVersion = Transcripts.Str(p, "protocolVersion") is { Length: > 0 } v ? v : "2024-11-05",
                    capabilities = new { tools = new { } },
                    serverInfo = new { name = Server, version = "1" },
                });
            case "tools/list":
                return Rpc(replyId, new { tools = Tools });
            case "tools/call":
                var name = Transcripts.Str(p, "name");
                // A tools/call carries the bare name this server listed, not the prefixed one.
                if (name != "set_session_title")
                {
                    return Rpc(replyId, Answer("There is no tool named " + name + ".", true));
                }
                // TryGetProperty throws on a non-object, so absent or odd params leave args as
                // default instead.
                var args = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("arguments", out var a) ? a : default;
                try
                {
                    // Whatever setTitle returns is the text the model reads; a throw becomes a
                    // tool error with its message instead of a JSON-RPC error.
                    return Rpc(replyId, Answer(await setTitle(Transcripts.Str(args, "sessionId"), Transcripts.Str(args, "title")), false));
                }
                catch (Exception e)
                {
                    return Rpc(replyId, Answer(e.Message, true));
                }
            default:
                // A message without an id is a notification and must get no error, so it gets an
                // empty result.
                return hasId ? new { jsonrpc = "2.0", id = replyId, error = new { code = -32601, message = "Not implemented by this responder: " + Transcripts.Str(message, "method") } } : Rpc(replyId, new { });
        }
    }

    /// <summary>A MCP tool result: the text the model reads, and whether it reports an error.</summary>
    private static object Answer(string text, bool isError) => new { content = new[] { new { type = "text", text } }, isError };

    private static readonly object[] Tools =
    [
        new
        {
            name = "set_session_title",
            description = "Set the session's title, which is what the activity strip shows for the run. Call this at most once, with a title that says what the run is about.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    sessionId = new { type = "string", description = "The session to title, exactly as given in the request." },
                    title = new { type = "string", description = "The title, no more than 25 characters." },
                },
                required = new[] { "sessionId", "title" },
            },
        },
    ];

    /// <summary>
    /// The id is left out entirely rather than sent as null when the message had none.
    /// </summary>
    private static object Rpc(object? id, object result) => id is null ? new { jsonrpc = "2.0", result } : new { jsonrpc = "2.0", id, result };
}
