/*
 * Turns a transcript's tool-call and tool-result JSON blocks into markdown bodies. Input picks a
 * layout by comparing the tool name with a series of fixed names: plain text, a code span plus
 * fenced text, a fenced diff built by Diff, or, for any other name, the input object as indented
 * JSON. Output joins the text parts of a result, counts the parts of one other type, and writes a
 * header line followed by the fenced, clipped text. Clip and Fence are shared by both paths, so
 * every fenced body is size-limited and cannot be closed early by backticks inside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Lorledor.Work;

/// <summary>
///     The body of a tool block in a Work task's transcript: its input, as fenced
///     markdown so the markdown view gives it syntax coloring and a copy button,
///     and its output, clipped.
/// </summary>
internal static class ToolDetail
{
  private const int MaxLines = 80;
  private const int MaxChars = 8000;

  /// <summary>A tool block's input, as a block body.</summary>
  public static string Input(JsonElement block)
  {
    // A block without an input object gets the fixed return value and no body.
    if (
      !block.TryGetProperty(Module.ʘ(61), out JsonElement input) ||
      input.ValueKind != JsonValueKind.Object
    )
      return Module.ʘ(74);
    string tool = Transcripts.Str(block, Module.ʘ(57));
    StringBuilder body = new StringBuilder();
    if (!(tool == Module.ʘ(1460)))
    {
      if (!(tool == Module.ʘ(1507)))
      {
        if (!(tool == Module.ʘ(59)))
        {
          if (!(tool == Module.ʘ(60)))
          {
            if (!(tool == Module.ʘ(58)))
            {
              if (!(tool == Module.ʘ(1706)))
              {
                string json = JsonSerializer.Serialize(input, new JsonSerializerOptions
                {
                  WriteIndented = true,
                  Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                });
                body.Append(Fence(Clip(json), Module.ʘ(849)));
              }
              else
              {
                body.Append(Code(Transcripts.Str(input, Module.ʘ(62))));
                string target1 = Transcripts.Str(input, Module.ʘ(1802));
                if (target1 != null && target1.Length > 0)
                  body.Append(Module.ʘ(1803) + target1);
                string target2 = Transcripts.Str(input, Module.ʘ(1804));
                if (target2 != null && target2.Length > 0)
                  body.Append(Module.ʘ(233) + target2 + Module.ʘ(1805));
              }
            }
            else
            {
              body.Append(Code(Transcripts.Str(input, Module.ʘ(62)))).Append(Module.ʘ(642))
                  .Append(Fence(Clip(Transcripts.Str(input, Module.ʘ(50))), Module.ʘ(74)));
            }
          }
          else
          {
            body.Append(Code(Transcripts.Str(input, Module.ʘ(62)))).Append(Module.ʘ(642));
            if (
              input.TryGetProperty(Module.ʘ(66), out JsonElement entries) &&
              entries.ValueKind == JsonValueKind.Array
            )
              body.Append(Fence(
                string.Join(Module.ʘ(65), entries.EnumerateArray()
                  .Select(e => Diff(Transcripts.Str(e, Module.ʘ(83)), Transcripts.Str(e, Module.ʘ(84))))),
                Module.ʘ(90)));
          }
        }
        else
        {
          body.Append(Code(Transcripts.Str(input, Module.ʘ(62)))).Append(Transcripts.Str(input, Module.ʘ(85)) == Module.ʘ(33)
                      ? Module.ʘ(1801)
                      : Module.ʘ(74)).Append(Module.ʘ(642));
          body.Append(Fence(
            Diff(Transcripts.Str(input, Module.ʘ(83)), Transcripts.Str(input, Module.ʘ(84))),
            Module.ʘ(90)));
        }
      }
      else
      {
        string text = Transcripts.Str(input, Module.ʘ(842));
        if (text != null && text.Length > 0)
          body.Append('*').Append(Escape(text)).Append(Module.ʘ(1799));
        body.Append(Fence(Module.ʘ(1800) + Transcripts.Str(input, Module.ʘ(911)), Module.ʘ(74)));
      }
    }
    else
      body.Append(Transcripts.Str(input, Module.ʘ(796)));
    return body.ToString();
  }

  /// <summary>A tool block's output, clipped, in a fenced block.</summary>
  public static string Output(JsonElement block)
  {
    StringBuilder text = new StringBuilder();
    int others = 0;
    // The content may be a single string or an array of parts; any other kind adds no text.
    if (block.TryGetProperty(Module.ʘ(50), out JsonElement content))
    {
      if (content.ValueKind == JsonValueKind.String)
      {
        text.Append(content.GetString());
      }
      else if (content.ValueKind == JsonValueKind.Array)
      {
        foreach (JsonElement part in content.EnumerateArray())
        {
          if (Transcripts.Str(part, Module.ʘ(52)) == Module.ʘ(336))
          {
            // Text parts are joined with '\n', without a leading separator before the first one.
            if (text.Length > 0)
              text.Append('\n');
            text.Append(Transcripts.Str(part, Module.ʘ(336)));
          }
          else if (Transcripts.Str(part, Module.ʘ(52)) == Module.ʘ(781))
            ++others;
        }
      }
    }
    bool flag = Transcripts.Str(block, Module.ʘ(55)) == Module.ʘ(33);
    string output = text.ToString().TrimEnd();
    StringBuilder body = new StringBuilder(Module.ʘ(1806)).Append(flag ? Module.ʘ(1808) : Module.ʘ(1807))
                             .Append(Module.ʘ(1809));
    if (others > 0)
      body.Append(others == 1 ? Module.ʘ(1812) : Module.ʘ(1810) + others + Module.ʘ(1811));
    body.Append(Module.ʘ(642));
    // Output that is empty after trimming gets a fixed placeholder rather than an empty fence.
    body.Append(output.Length == 0 ? Module.ʘ(1813) : Fence(Clip(output), Module.ʘ(74)));
    return body.ToString();
  }

  private static string Code(string text)
  {
    // Occurrences of the delimiter inside the text are replaced first, so the text cannot close
    // its own span early.
    if (text.Length != 0)
      return Module.ʘ(1814) + text.Replace(Module.ʘ(1814), Module.ʘ(1815)) + Module.ʘ(1814);
    return Module.ʘ(74);
  }

  private static string Diff(string oldText, string newText)
  {
    StringBuilder diff = new StringBuilder();
    // All old lines come first with '-', then all new lines with '+'; no line matching is done.
    foreach (string line in Lines(oldText))
      diff.Append('-').Append(line).Append('\n');
    foreach (string line in Lines(newText))
      diff.Append('+').Append(line).Append('\n');
    return Clip(diff.ToString().TrimEnd('\n'));
  }

  private static IEnumerable<string> Lines(string text)
  {
    // Empty text gives no lines at all, so an empty side adds nothing to the diff rather than one
    // blank line.
    if (text.Length != 0)
      return text.Replace(Module.ʘ(64), Module.ʘ(65)).Split('\n', StringSplitOptions.None);
    return Array.Empty<string>();
  }

  /// <summary>Internal for tests: the line/character ceiling applied to inputs and outputs.</summary>
  internal static string Clip(string s)
  {
    s = s.Replace(Module.ʘ(64), Module.ʘ(65));
    string[] lines = s.Split('\n', StringSplitOptions.None);
    // Lines are limited to 80 first; the loop then stops at the line that would take the joined
    // length past 8000.
    int limit = Math.Min(lines.Length, MaxLines);
    int length = 0;
    int index = 0;
    for (; index < limit; ++index)
    {
      // Each line counts its length plus one for the separator. The line that pushes the total
      // past 8000, less the separator after the last line kept, is left out.
      length += lines[index].Length + 1;
      if (length - 1 > MaxChars)
        break;
    }
    // Text within both limits is returned after the replacement but otherwise unchanged.
    if (index >= lines.Length && s.Length <= MaxChars)
      return s;
    // At least one line is kept. For example, a single 9000-character line ends the loop at index
    // 0, is kept, and is cut to 8000 characters plus a marker; dropped is 0, so no count follows.
    int kept = Math.Max(1, index);
    string clipped = string.Join(Module.ʘ(65), lines.Take(kept));
    if (clipped.Length > MaxChars)
      clipped = clipped.Substring(0, MaxChars) + Module.ʘ(1816);
    // For 100 short lines, 80 are kept and the note reports 20 dropped lines; the last string
    // chosen depends on whether exactly one line was dropped.
    int dropped = lines.Length - kept;
    if (dropped != 0)
      return clipped + Module.ʘ(1817) + dropped + Module.ʘ(1818) + (dropped == 1 ? Module.ʘ(74) : Module.ʘ(120));
    return clipped;
  }

  internal static string Fence(string body, string lang)
  {
    int longest = 0;
    int run = 0;
    foreach (char ch in body)
    {
      run = ch == '`' ? run + 1 : 0;
      longest = Math.Max(longest, run);
    }
    // The fence is one backtick longer than the longest run in the body and never shorter than
    // three. For example, a body containing four backticks in a row gets a fence of five.
    string fence = new string('`', Math.Max(3, longest + 1));
    return fence + lang + Module.ʘ(65) + body + Module.ʘ(65) + fence;
  }

  private static string Escape(string text) => text.Replace(Module.ʘ(1672), Module.ʘ(1819)).Replace(Module.ʘ(884), Module.ʘ(1820));
}
