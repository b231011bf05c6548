using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lorledor.Work;

/// <summary>One task of a conversation's list, as the task tools last described it.</summary>
internal sealed class WorkTask
{
    public string? LastToolId;
    public string Id = "";
    public string Subject = "";
    public string ActiveForm = "";
    public string Status = "pending";
}

/// <summary>
/// The tasks a conversation has on the go, and what each one says it is doing right now.
/// </summary>
/// <remarks>
/// <para>These are all in the transcript. A run that has asked for more than one thing
/// uses the task-list tools, and the CLI writes back every change; the in-progress entry
/// carries a plain sentence of its own, which the transcript calls an <c>activeForm</c>
/// and which is what the model says a task is while it is still worked on.</para>
///
/// <para>The count shown is the tasks done of the tasks currently on the list; a task the
/// run deletes leaves the list and the count alike.</para>
/// </remarks>
internal sealed class TaskList
{
    private readonly List<WorkTask> _tasks = [];
    /// <summary>
    /// Maps a TaskCreate's tool_use id to the task still waiting for the number its answer reports.
    /// </summary>
    private readonly Dictionary<string, WorkTask> _awaitingNumber = [];

    /// <summary>The task number a tool writes in its answer.</summary>
    private static readonly Regex TaskNumber = new(@"task #?(\d+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public IReadOnlyList<WorkTask> Tasks => _tasks;
    /// <summary>
    /// Counts only tasks still on the list, so a deleted task lowers the total and the done count
    /// alike.
    /// </summary>
    public int Done => _tasks.Count(t => t.Status == "completed");
    /// <summary>
    /// When several tasks are in progress, the first in list order wins.
    /// </summary>
    public WorkTask? Current => _tasks.FirstOrDefault(t => t.Status == "in_progress");

    public void Clear()
    {
        _tasks.Clear();
        _awaitingNumber.Clear();
    }

    /// <summary>Folds one turn in, returning whether it said anything about the tasks.</summary>
    public bool Take(Turn t)
    {
        // the tools' own answers: a create is answered with the new task's number, so a
        // task created without one is found again by its tool_use and given that number here
        if (t.Who == "Tool result" && t.Id is not null && _awaitingNumber.Remove(t.Id, out var waiting))
        {
            if (TaskNumber.Match(t.Text) is { Success: true } m)
            {
                waiting.Id = m.Groups[1].Value;
            }
            return true;
        }
        if (t.Who != "Tool" || t.Input is null)
        {
            return false;
        }
        switch (t.Name)
        {
            // Any other tool name is not about tasks, and its input is not parsed.
            case "TaskCreate" or "TaskUpdate" or "TaskList":
                break;
            default:
                return false;
        }
        try
        {
            // Unparsable input returns false and leaves the list as it was.
            using var doc = JsonDocument.Parse(t.Input);
            var input = doc.RootElement;
            switch (t.Name)
            {
                case "TaskCreate":
                    // Until a number arrives, the id is "#" plus the tool_use id, which never
                    // equals the digits-only number an update names.
                    var task = new WorkTask { Id = "#" + t.Id, Subject = Str(input, "subject"), ActiveForm = Str(input, "activeForm"), LastToolId = t.Id! };
                    if (task.Subject.Length == 0)
                    {
                        task.Subject = Str(input, "description");
                    }
                    _tasks.Add(task);
                    // When the answer is already on this turn, the number is taken at once and
                    // nothing is left waiting in _awaitingNumber.
                    if (t.Detail is { } answer && TaskNumber.Match(answer) is { Success: true } m2)
                    {
                        task.Id = m2.Groups[1].Value;
                    }
                    else if (t.Id is not null)
                    {
                        _awaitingNumber[t.Id] = task;
                    }
                    return true;
                case "TaskUpdate":
                    // An update for an unknown id changes nothing and reports false.
                    var existing = _tasks.FirstOrDefault(x => x.Id == Str(input, "taskId"));
                    if (existing is null)
                    {
                        return false;
                    }
                    var status = Str(input, "status");
                    if (status == "deleted")
                    {
                        _tasks.Remove(existing);
                        return true;
                    }
                    // Empty fields leave the current values alone, so an update can change the
                    // status alone.
                    if (status.Length > 0)
                    {
                        existing.Status = status;
                    }
                    if (Str(input, "subject") is { Length: > 0 } sub)
                    {
                        existing.Subject = sub;
                    }
                    if (Str(input, "activeForm") is { Length: > 0 } form)
                    {
                        existing.ActiveForm = form;
                    }
                    existing.LastToolId = t.Id;
                    return true;
                default:
                    // A TaskList call replaces the whole list and drops any creates still waiting
                    // for their number.
                    if (!input.TryGetProperty("tasks", out var all) || all.ValueKind != JsonValueKind.Array)
                    {
                        return false;
                    }
                    _tasks.Clear();
                    _awaitingNumber.Clear();
                    var i = 0;
                    foreach (var item in all.EnumerateArray())
                    {
                        _tasks.Add(new()
                        {
                            Id = (++i).ToString(),
                            Subject = Str(item, "content"),
                            ActiveForm = Str(item, "activeForm"),
                            Status = Str(item, "status") is { Length: > 0 } s ? s : "pending",
                            LastToolId = t.Id,
                        });
                    }
                    return true;
            }
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>What a field holds, as text, or empty for anything that is neither text nor
    /// a number or is absent; numbers as their own JSON, so a task id given as a number
    /// still matches.</summary>
    private static string Str(JsonElement element, string key)
        => element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(key, out var v)
            ? ""
            : v.ValueKind switch
            {
                JsonValueKind.String => v.GetString() ?? "",
                JsonValueKind.Number => v.GetRawText(),
                _ => "",
            };
}
