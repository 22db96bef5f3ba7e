/*
 * Runs one server activity from the plug-in assembly on a small in-memory document and prints
 * every task's reapproval days and deadline before and after. A JSON rule file named by the first
 * argument picks the activity by name and gives its parameters. The server holds the same objects
 * that Print reads, so the activity's edits show up there.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using Ascon.Pilot.Common;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.DataModifier;
using Ascon.Pilot.ServerExtensions.SDK;
using Newtonsoft.Json.Linq;

var rule = JObject.Parse(File.ReadAllText(args[0]));
// Single throws unless exactly one exported activity carries the rule's name.
var activity = new CompositionContainer(new AssemblyCatalog(typeof(ReassignedApprovalTaskDeadline.ReassignedApprovalTaskDeadline).Assembly))
    .GetExportedValues<IServerActivity>().Single(x => x.Name == (string)rule["activity"]);
var ruleParams = rule["params"].ToObject<Dictionary<string, object>>();

var approved = Guid.NewGuid();
INObject Task(int days, DateTime deadline, Guid? next = null, params INObject[] children)
{
    var task = new INObject { TypeId = 1, NextTaskState = next };
    task.Attributes["deadline"] = new(deadline);
    task.Attributes["reapprovalDays"] = new(IntValue: days);
    task.Children.AddRange(children.Select(x => new ChildRef(x.Id)));
    return task;
}

// The document below does not relate to this task, so it can be reached only as the first task's
// child.
var child = Task(2, new(2026, 1, 10));
var tasks = new Dictionary<string, INObject>
{
    ["task with a child"] = Task(5, new(2026, 1, 10), null, child),
    ["its child"] = child,
    ["approved task"] = Task(3, new(2026, 1, 10), approved),
    ["task without deadline"] = Task(4, DateTime.MaxValue),
};
var document = new INObject { TypeId = 2 };
// One previous snapshot whose only file has a signature request.
document.PreviousFileSnapshots.Add(new([new(["approver"])]));
document.Relations.AddRange(tasks.Values.Where(x => x != child).Select(x => new Relation(RelationType.Target, x.Id)));
var server = new MemoryServer([document, .. tasks.Values])
{
    Types = { [1] = new("approvalTask", true), [2] = new("document", false) },
    UserStates = { new(approved, "Approved") },
};

void Print(string when)
{
    foreach (var (name, task) in tasks)
    {
        Console.WriteLine($"{when} {name}: {task.Attributes["reapprovalDays"].IntValue} days, deadline {task.Attributes["deadline"].DateValue:yyyy-MM-dd HH:mm}");
    }
}

Print("before");
// The same context serves as both the parameter source and the event source.
await activity.RunAsync(server, server, new ActivityContext(ruleParams, document), new ActivityContext(ruleParams, document));
Print("after ");
