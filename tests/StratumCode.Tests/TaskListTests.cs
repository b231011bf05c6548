/*
 * Feeds TaskList the tool turns a transcript yields and checks the list it folds. Creates get
 * their number from the matching result, updates change status by task id, deletes remove the
 * task, and a TaskList call replaces everything. TaskStrip is then shown a twelve-task list to
 * check which slice it displays and its header.
 */
using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>A conversation's task list (TaskList.cs), folded from the task tools' turns as Transcripts gives them.</summary>
public class TaskListTests
{
    /// <summary>
    /// Builds a tool-call turn with the given id, name and JSON input, with the name also used as
    /// its text.
    /// </summary>
    static Turn Call(string id, string name, string input) => new("Tool", name, null, id, null, name, input);

    [Fact]
    public void CreatesTakeTheirNumberFromTheAnswerAndUpdatesFollow()
    {
        var list = new TaskList();
        Assert.True(list.Take(Call("t1", "TaskCreate", """{"subject":"Write tests","activeForm":"Writing tests"}""")));
        // A create may name its task by description instead of subject.
        Assert.True(list.Take(Call("t2", "TaskCreate", """{"description":"Fix bug"}""")));
        // Each result is matched to its create by tool id, and its "Task #n" text sets the number.
        Assert.True(list.Take(new Turn("Tool result", "Task #1 created successfully: Write tests", null, "t1")));
        Assert.True(list.Take(new Turn("Tool result", "Task #2 created successfully: Fix bug", null, "t2")));

        Assert.True(list.Take(Call("t3", "TaskUpdate", """{"taskId":"1","status":"in_progress"}""")));
        // taskId is accepted as either a string or a number.
        Assert.True(list.Take(Call("t4", "TaskUpdate", """{"taskId":2,"status":"completed"}""")));

        Assert.Equal(new[] { "1", "2" }, list.Tasks.Select(t => t.Id));
        Assert.Equal("Fix bug", list.Tasks[1].Subject);
        // Current is the in-progress task, shown by its activeForm, and one task is completed.
        Assert.Equal(("Writing tests", 1), (list.Current!.ActiveForm, list.Done));

        Assert.True(list.Take(Call("t5", "TaskUpdate", """{"taskId":"2","status":"deleted"}""")));
        // Deleting task 2 removes it, and with it the only completed task.
        Assert.Equal((1, 0), (list.Tasks.Count, list.Done));
    }

    [Fact]
    public void OtherTurnsAndUnknownTasksChangeNothing()
    {
        var list = new TaskList();
        Assert.False(list.Take(new Turn("Claude", "text")));
        Assert.False(list.Take(Call("t1", "Bash", """{"command":"ls"}""")));
        // An update naming an unknown task, or a create whose input is not JSON, returns false.
        Assert.False(list.Take(Call("t2", "TaskUpdate", """{"taskId":"9","status":"completed"}""")));
        Assert.False(list.Take(Call("t3", "TaskCreate", "not json")));
        Assert.Empty(list.Tasks);
    }

    [Fact]
    public void TaskListCallReplacesTheList()
    {
        var list = new TaskList();
        list.Take(Call("t1", "TaskCreate", """{"subject":"old"}"""));
        // Tasks from a TaskList call are numbered from 1 in order, take content as their subject
        // and default to pending.
        Assert.True(list.Take(Call("t2", "TaskList", """{"tasks":[{"content":"a","status":"completed"},{"content":"b"}]}""")));
        Assert.Equal(new[] { ("1", "a", "completed"), ("2", "b", "pending") }, list.Tasks.Select(t => (t.Id, t.Subject, t.Status)));
    }
}

/// <summary>The task strip (TaskStrip.cs) on a list the CLI's statuses describe.</summary>
[Collection("cli")]
public class TaskStripTests
{
    [Fact]
    public void WindowStartsTwoBeforeTheFirstTaskNotCompleted()
    {
        var list = new TaskList();
        // Tasks 0 to 4 are completed, 5 is in progress and 6 to 11 are pending.
        var tasks = Enumerable.Range(0, 12).Select(i => $$"""{"content":"t{{i}}","status":"{{(i < 5 ? "completed" : i == 5 ? "in_progress" : "pending")}}"}""");
        list.Take(new Turn("Tool", "TaskList", null, "l1", null, "TaskList", $$"""{"tasks":[{{string.Join(",", tasks)}}]}"""));
        using var strip = new TaskStrip();
        strip.Show(list);
        // Visibles is not public, so it is reached by reflection.
        var shown = (List<WorkTask>)typeof(TaskStrip).GetMethod("Visibles", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(strip, [])!;
        // The first task not completed is t5, so the window starts two before it at t3, and the
        // header names t5 as Task 5 of 12.
        Assert.Equal("t3", shown[0].Subject);
        Assert.EndsWith("Task 5 of 12 \u2014 t5", strip.HeaderText);
    }
}
