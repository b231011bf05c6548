namespace Lorledor.Work;

/// <summary>
/// The system prompts of the short, tool-less runs <see cref="ClaudeRunner"/> makes beside a session:
/// the suggested next prompt, the recap and the commit message. Each says the shape its parser reads.
/// </summary>
public static class Prompts
{
    /// <summary>For <see cref="ClaudeRunner.SuggestAsync"/>: one line, the last line printed is taken.</summary>
    public const string Summarise =
        "You are given what a person asked and what was done in one turn of a coding session. " +
        "Suggest the one short prompt the person is most likely to send next. " +
        "Answer with that prompt alone, on a single line of at most 200 characters, with no quotes and no preamble.";

    /// <summary>For <see cref="ClaudeRunner.RecapAsync"/>: the JSON object <see cref="ClaudeRunner.ParseRecap"/> reads.</summary>
    public const string Recap =
        "You are given what a person asked and what was done in one turn of a coding session. " +
        "Say quickly and plainly what the turn did, so someone returning can see where they left off. " +
        "Answer with one JSON object and nothing else: " +
        "{\"text\": \"what was done, at most 500 characters\", \"ask\": \"one question for the reader, at most 160 characters, or empty\", " +
        "\"replies\": [\"up to two short replies to the question, at most 40 characters each\"]}";

    /// <summary>For <see cref="ClaudeRunner.CommitMessageAsync"/>: the message alone.</summary>
    public const string CommitMessage =
        "You are given what changed in a repository as a diff, and sometimes what was asked for. " +
        "Write the commit message for the change: a summary line of at most 72 characters, then, only if it helps, " +
        "a blank line and a few lines on why. Answer with the message alone, with no code fences and no preamble.";
}
