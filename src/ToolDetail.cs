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
    // A block without an object input gives a fixed body.
    if (
      !block.TryGetProperty(Module.ʘ(61), out JsonElement input) ||
      input.ValueKind != JsonValueKind.Object
    )
      return Module.ʘ(74);
    string normalized = Transcripts.Str(block, Module.ʘ(57));
    StringBuilder body = new StringBuilder();
    if (!(normalized == Module.ʘ(1460)))
    {
      if (!(normalized == Module.ʘ(1507)))
      {
        if (!(normalized == Module.ʘ(59)))
        {
          if (!(normalized == Module.ʘ(60)))
          {
            if (!(normalized == Module.ʘ(58)))
            {
              if (!(normalized == Module.ʘ(1706)))
              {
                string str = JsonSerializer.Serialize(input, new JsonSerializerOptions
                {
                  WriteIndented = true,
                  Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                });
                body.Append(Fence(ToolDetail.Clip(str), Module.ʘ(849)));
              }
              else
              {
                body.Append(Code(Transcripts.Str(input, Module.ʘ(62))));
                string target1 = Transcripts.Str(input, Module.ʘ(1802));
                // Optional fields are appended only when present and non-empty.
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
                  .Append(Fence(ToolDetail.Clip(Transcripts.Str(input, Module.ʘ(50))), Module.ʘ(74)));
            }
          }
          else
          {
            body.Append(Code(Transcripts.Str(input, Module.ʘ(62)))).Append(Module.ʘ(642));
            // Each entry of the array becomes its own diff, all inside one fence.
            if (
              input.TryGetProperty(Module.ʘ(66), out JsonElement jsonElement) &&
              jsonElement.ValueKind == JsonValueKind.Array
            )
              body.Append(Fence(
                string.Join(Module.ʘ(65), jsonElement.EnumerateArray()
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
    StringBuilder stringBuilder = new StringBuilder();
    int num = 0;
    if (block.TryGetProperty(Module.ʘ(50), out JsonElement jsonElement))
    {
      if (jsonElement.ValueKind == JsonValueKind.String)
      {
        stringBuilder.Append(jsonElement.GetString());
      }
      else if (jsonElement.ValueKind == JsonValueKind.Array)
      {
        // Text parts are joined with newlines. Parts of one other kind are not shown, only
        // counted.
        foreach (JsonElement j in jsonElement.EnumerateArray())
        {
          if (Transcripts.Str(j, Module.ʘ(52)) == Module.ʘ(336))
          {
            if (stringBuilder.Length > 0)
              stringBuilder.Append('\n');
            stringBuilder.Append(Transcripts.Str(j, Module.ʘ(336)));
          }
          else if (Transcripts.Str(j, Module.ʘ(52)) == Module.ʘ(781))
            ++num;
        }
      }
    }
    bool flag = Transcripts.Str(block, Module.ʘ(55)) == Module.ʘ(33);
    string str = stringBuilder.ToString().TrimEnd();
    StringBuilder target = new StringBuilder(Module.ʘ(1806)).Append(flag ? Module.ʘ(1808) : Module.ʘ(1807))
                             .Append(Module.ʘ(1809));
    if (num > 0)
      target.Append(num == 1 ? Module.ʘ(1812) : Module.ʘ(1810) + num + Module.ʘ(1811));
    target.Append(Module.ʘ(642));
    // Empty output gets a placeholder rather than an empty fence.
    target.Append(str.Length == 0 ? Module.ʘ(1813) : ToolDetail.Fence(ToolDetail.Clip(str), Module.ʘ(74)));
    return target.ToString();
  }

  private static string Code(string text)
  {
    if (text.Length != 0)
      return Module.ʘ(1814) + text.Replace(Module.ʘ(1814), Module.ʘ(1815)) + Module.ʘ(1814);
    return Module.ʘ(74);
  }

  private static string Diff(string oldText, string newText)
  {
    StringBuilder stringBuilder = new StringBuilder();
    // The diff lists every old line, then every new line, with no matching. For example, old
    // "a\nb" and new "a" give "-a\n-b\n+a".
    foreach (string str in Lines(oldText))
      stringBuilder.Append('-').Append(str).Append('\n');
    foreach (string str in Lines(newText))
      stringBuilder.Append('+').Append(str).Append('\n');
    return ToolDetail.Clip(stringBuilder.ToString().TrimEnd('\n'));
  }

  private static IEnumerable<string> Lines(string text)
  {
    // Empty text yields no lines rather than one empty line.
    if (text.Length != 0)
      return text.Replace(Module.ʘ(64), Module.ʘ(65)).Split('\n', StringSplitOptions.None);
    return Array.Empty<string>();
  }

  /// <summary>Internal for tests: the line/character ceiling applied to inputs and outputs.</summary>
  internal static string Clip(string s)
  {
    s = s.Replace(Module.ʘ(64), Module.ʘ(65));
    string[] strArray = s.Split('\n', StringSplitOptions.None);
    int num1 = Math.Min(strArray.Length, 80);
    int val2 = 0;
    int index = 0;
    for (; index < num1; ++index)
    {
      // Each line counts its length plus one for the separator. The line that pushes the total
      // past 8000, less the separator after the last line kept, is left out.
      val2 += strArray[index].Length + 1;
      if (val2 - 1 > 8000)
        break;
    }
    // Text of at most 80 lines and 8000 characters is returned unchanged.
    if (index >= strArray.Length && s.Length <= 8000)
      return s;
    // At least one line is kept. A single line over 8000 characters is cut at 8000 and marked.
    int num2 = Math.Max(1, index);
    string str1 = string.Join(Module.ʘ(65), strArray.Take(num2));
    if (str1.Length > 8000)
      str1 = str1.Substring(0, 8000) + Module.ʘ(1816);
    // The number of dropped lines is appended, e.g. 100 short lines keep 80 and note 20.
    int num3 = strArray.Length - num2;
    if (num3 != 0)
    {
      string str2 = str1;
      string str3 = Module.ʘ(1817) + num3 + Module.ʘ(1818) + (num3 == 1 ? Module.ʘ(74) : Module.ʘ(120));
      return str2 + str3;
    }
    return str1;
  }

  internal static string Fence(string body, string lang)
  {
    int val1 = 0;
    int num = 0;
    foreach (char ch in body)
    {
      // The fence is one backtick longer than the longest backtick run in the body, with a minimum
      // of 3. A body with a run of 4 gets a fence of 5, so the body cannot close the fence early.
      num = ch == '`' ? num + 1 : 0;
      val1 = Math.Max(val1, num);
    }
    string str = new string('`', Math.Max(3, val1 + 1));
    return str + lang + Module.ʘ(65) + body + Module.ʘ(65) + str;
  }

  private static string Escape(string text) => text.Replace(Module.ʘ(1672), Module.ʘ(1819)).Replace(Module.ʘ(884), Module.ʘ(1820));
}
