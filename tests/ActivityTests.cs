/*
 * Checks the deadline-moving activity on an in-memory server. Run builds six objects in a fixed
 * order, relates a source to four of them, runs the activity with chosen snapshots and parameters,
 * and returns each deadline in that order for comparison. One test calls GetSetOf directly on a
 * config.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using Ascon.Pilot.Common;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.DataModifier;
using Ascon.Pilot.ServerExtensions.SDK;
using Newtonsoft.Json.Linq;
using Xunit;
using Plugin = ReassignedApprovalTaskDeadline.ReassignedApprovalTaskDeadline;

public class ActivityTests
{
    private static readonly DateTime Old = new(2000, 1, 1);
    private static readonly Guid Approved = Guid.NewGuid();
    private static readonly Guid Returned = Guid.NewGuid();

    private static readonly IServerActivity Activity = new CompositionContainer(new AssemblyCatalog(typeof(Plugin).Assembly))
        .GetExportedValues<IServerActivity>().Single(x => x.Name == "MoveReassignedApprovalTaskDeadline");

    private static INObject Task(int typeId, int days, DateTime deadline, Guid? next = null, params INObject[] children)
    {
        var task = new INObject { TypeId = typeId, NextTaskState = next };
        task.Attributes["deadline"] = new(deadline);
        task.Attributes["days"] = new(IntValue: days);
        task.Children.AddRange(children.Select(x => new ChildRef(x.Id)));
        return task;
    }

    /// <summary>
    /// Each character of snapshots adds one previous snapshot, signed for 'S' and unsigned
    /// otherwise; missingParam names one parameter to drop.
    /// </summary>
    private static DateTime?[] Run(string snapshots, string missingParam = null)
    {
        var child = Task(1, 2, Old);
        var target = Task(1, 5, Old, Returned, child);
        var taskUnderDocument = Task(1, 6, Old);
        // Order: a returned task with a child, that child, an approved task, a task without a
        // deadline, a non-task object with a task child, and that child.
        var objects = new[] { target, child, Task(1, 3, Old, Approved), Task(1, 4, DateTime.MaxValue), Task(2, 7, Old, null, taskUnderDocument), taskUnderDocument };
        var source = new INObject();
        source.Relations.AddRange(objects.Where(x => x != child && x != taskUnderDocument).Select(x => new Relation(RelationType.Target, x.Id)));
        source.PreviousFileSnapshots.AddRange(snapshots.Select(x => new FilesSnapshot([new FileRef(x == 'S' ? ["signer"] : [])])));
        var server = new MemoryServer(objects)
        {
            Types = { [1] = new("approvalTask", true), [2] = new("document", false) },
            UserStates = { new(Approved, "Approved"), new(Returned, "Returned") },
        };
        var parameters = new Dictionary<string, object>
        {
            ["deadlineAttributeName"] = "deadline",
            ["reapprovalDaysAttributeName"] = "days",
            ["completionStateConfig"] = JObject.Parse("""{"approvalTask": ["Approved"]}"""),
        };
        parameters.Remove(missingParam ?? "");
        // The second context's parameters are null, so the activity must read them from the first.
        Activity.RunAsync(server, server, new ActivityContext(parameters, source), new ActivityContext(null, source)).Wait();
        return objects.Select(x => x.Attributes["deadline"].DateValue).ToArray();
    }

    [Fact]
    public void MovesDeadlinesOfTargetTasksAndTheirTaskChildren()
    {
        var now = DateTime.Now;
        // Tasks move to now plus their own days, except the approved one and the one without a
        // deadline; the non-task object keeps its deadline while its child still moves.
        var expected = new DateTime?[] { now.AddDays(5), now.AddDays(2), Old, DateTime.MaxValue, Old, now.AddDays(6) };
        // A minute either way covers the gap between the two clock readings; in "US" the last
        // snapshot is the signed one.
        Assert.All(Run("US").Zip(expected), x => Assert.InRange((x.First - x.Second).Value.TotalMinutes, -1, 1));
    }

    [Theory]
    [InlineData("S", "deadlineAttributeName")]
    [InlineData("S", "reapprovalDaysAttributeName")]
    [InlineData("S", "completionStateConfig")]
    [InlineData("", null)]
    [InlineData("SU", null)]
    public void ChangesNothingWithoutAllParamsOrASignedLastSnapshot(string snapshots, string missingParam) =>
        Assert.Equal([Old, Old, Old, DateTime.MaxValue, Old, Old], Run(snapshots, missingParam));

    [Fact]
    public void GetSetOfReadsAnObjectOfArraysAndThrowsOnAnythingElse()
    {
        // Each array becomes a set under its property name; a plain string value throws.
        var set = Plugin.GetSetOf<string>(JObject.Parse("""{"approvalTask": ["Approved", "Returned"]}"""));
        Assert.Equal(["Approved", "Returned"], set["approvalTask"]);
        Assert.Throws<ArgumentException>(() => Plugin.GetSetOf<string>(JObject.Parse("""{"approvalTask": "Approved"}""")));
    }
}
