/*
 * Feeds JSON-RPC requests to SessionTools.AnswerAsync and checks the answers for the tool that
 * sets a session title. It covers the handshake, the tool list, a call that hands the session id
 * and title to a callback, and the error replies. It also checks the command-line arguments that
 * register the tool server and allow its tool.
 */
using System.Text.Json;
using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>The session-title tool's JSON-RPC answers (SessionTools.cs).</summary>
public class SessionToolsTests
{
    static async Task<JsonElement> Ask(string message, Func<string, string, Task<string>>? setTitle = null)
    {
        // Without a callback, the title setter answers ok, and the answer is serialized and parsed
        // back so tests read it as JSON.
        var answer = await SessionTools.AnswerAsync(JsonDocument.Parse(message).RootElement, setTitle ?? ((_, _) => Task.FromResult("ok")));
        return JsonDocument.Parse(JsonSerializer.Serialize(answer)).RootElement;
    }

    [Fact]
    public async Task CallingTheToolHandsTheTitleOver()
    {
        string? got = null;
        var r = await Ask("""{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"set_session_title","arguments":{"sessionId":"s1","title":"Fix login"}}}""",
            (id, title) => { got = id + ":" + title; return Task.FromResult("Title set."); });

        Assert.Equal("s1:Fix login", got);
        Assert.Equal(3, r.GetProperty("id").GetInt32());
        Assert.Equal("Title set.", r.GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString());
        // A successful call reports isError false and carries the callback's text as its first
        // content item.
        Assert.False(r.GetProperty("result").GetProperty("isError").GetBoolean());
    }

    [Fact]
    public async Task HandshakeListAndErrorsAreAnswered()
    {
        var init = await Ask("""{"id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18"}}""");
        Assert.Equal("2025-06-18", init.GetProperty("result").GetProperty("protocolVersion").GetString());
        var tools = await Ask("""{"id":2,"method":"tools/list"}""");
        Assert.Equal("set_session_title", tools.GetProperty("result").GetProperty("tools")[0].GetProperty("name").GetString());

        // An unknown tool and a callback that throws both come back as results with isError rather
        // than JSON-RPC errors, and the exception message becomes the text.
        var other = await Ask("""{"id":4,"method":"tools/call","params":{"name":"rm"}}""");
        Assert.True(other.GetProperty("result").GetProperty("isError").GetBoolean());
        var threw = await Ask("""{"id":5,"method":"tools/call","params":{"name":"set_session_title"}}""", (_, _) => throw new InvalidOperationException("no such session"));
        Assert.Equal("no such session", threw.GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString());

        // An unknown method gets -32601, the JSON-RPC method-not-found code, and a notification
        // without an id gets an answer with neither an id nor an error.
        Assert.Equal(-32601, (await Ask("""{"id":6,"method":"ping"}""")).GetProperty("error").GetProperty("code").GetInt32());
        var note = await Ask("""{"method":"notifications/initialized"}""");
        Assert.False(note.TryGetProperty("id", out _));
        Assert.False(note.TryGetProperty("error", out _));
    }

    [Fact]
    public void ArgumentsOfferTheServerAndAllowItsTool()
    {
        var args = SessionTools.Arguments.ToList();
        // args[1] is the MCP config JSON naming the server ccd_session_mgmt, and the allowed
        // tool's name joins mcp__, that server name and the tool name.
        Assert.Equal(new[] { "--mcp-config", "--allowedTools", "mcp__ccd_session_mgmt__set_session_title" }, new[] { args[0], args[2], args[3] });
        Assert.True(JsonDocument.Parse(args[1]).RootElement.GetProperty("mcpServers").TryGetProperty("ccd_session_mgmt", out _));
    }
}
