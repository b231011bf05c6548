using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lorledor.Work;

/// <summary>The concrete settings of one turn. Each axis is the full set
/// plus an empty "nothing" token.</summary>
internal static class Choices
{
    // Model: the label we print back, alias passed as `--model`.
    public static readonly (string Label, string Alias)[] Models =
    {
        ("nothing", ""),
        ("haiku 4.5", "haiku"),
        ("sonnet 4.6", "sonnet"),
        ("opus 4.7", "opus"),
    };

    // Effort: `--effort <level>` on claude.
    public static readonly (string Label, string Value)[] Efforts =
    {
        ("nothing", ""), ("low", "low"), ("medium", "medium"),
        ("high", "high"), ("xhigh", "xhigh"),
    };

    // Models relabelled with the newest version seen for their alias;
    // an alias without a parsable version keeps its entry as it is.
    public static (string Label, string Alias)[] ModelsAsSeen(
        IReadOnlyDictionary<string, string> newest)
    {
        // Keeps the order and length of Models, so callers can line the result up with the
        // original list.
        return Models.Select(x =>
        {
            if (!newest.TryGetValue(x.Alias, out var v)) return x;
            if (Parse(v) is not { } p) return x;
            // Minor 0 is dropped: major 4, minor 0 gives "opus 4", while minor 6 gives "sonnet
            // 4.6".
            return ($"{x.Alias} {p.Major}{(p.Minor > 0 ? "." + p.Minor : "")}",
                    x.Alias);
        }).ToArray();
    }

    /// <summary>
    /// An unmatched value yields the default tuple, whose Label is null, so the value itself is
    /// shown instead.
    /// </summary>
    public static string LabelOf(
        (string Label, string Alias)[] list, string value)
        => list.FirstOrDefault(x => x.Alias == value).Label ?? value;
    /// <summary>
    /// An unknown label maps to "", which means nothing is set and claude's default applies.
    /// </summary>
    public static string ValueOf(
        (string Label, string Alias)[] list, string label)
        => list.FirstOrDefault(x => x.Label == label).Alias ?? "";

    // A model id → (family, major, minor); null when it does not match.
    public static (string Family, int Major, int Minor)? Parse(string id)
    {
        var m = Regex.Match(id, @"^claude-([a-z]+)-(\d+)(?:-(\d{1,3})\b)?");
        if (!m.Success) return null;
        // Minor falls back to 0 when the third group took no part in the match.
        return (m.Groups[1].Value,
                int.Parse(m.Groups[2].Value),
                m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0);
    }

    /// <summary>A choice's argv contribution for claude, e.g.
    /// `--model opus --effort high`. Each axis adds only its own tokens.
    /// The fast knob is set through `--settings {"fastMode":bool}`; the
    /// chrome knob maps to `--chrome` / `--no-chrome`.</summary>
    public static IEnumerable<string> Arguments(Choice c)
    {
        if (c.Model.Length > 0) { yield return "--model"; yield return c.Model; }
        if (c.Effort.Length > 0) { yield return "--effort"; yield return c.Effort; }
        if (c.Fast.Length > 0)
        {
            yield return "--settings";
            // Any value other than "on" sends fastMode false.
            yield return c.Fast == "on"
                ? """{"fastMode":true}""" : """{"fastMode":false}""";
        }
        // Any value other than "on" sends --no-chrome.
        if (c.Chrome.Length > 0)
            yield return c.Chrome == "on" ? "--chrome" : "--no-chrome";
    }

    // StopCause → a human concern word for the non-success view.
    public static string FastReason(string reason) => reason switch
    {
        "user_cancel" => "cancelled",
        "" => "stopped",
        _ => reason.Replace('_', ' '),
    };
}

// One turn's decisions. Model and Effort are value aliases ("" means
// set nothing: claude's default); Fast and Chrome are "on"/"off"/"".
// The layering and Choices.Arguments() are pure functions.
public sealed record Choice(
    string Model, string Effort, string Fast, string Chrome = "")
{
    /// <summary>
    /// Layering None over any choice leaves that choice unchanged.
    /// </summary>
    public static readonly Choice None = new("", "", "", "");

    /// <summary>`this` over `below`, per axis: what this layer
    /// decided wins, what it left unchecked (`nothing`) stays as the
    /// layer below decided.</summary>
    public Choice Over(Choice below) => new(
        Model.Length > 0 ? Model : below.Model,
        Effort.Length > 0 ? Effort : below.Effort,
        Fast.Length > 0 ? Fast : below.Fast,
        Chrome.Length > 0 ? Chrome : below.Chrome);
}
