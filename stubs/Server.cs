// Stand-in for the host document server and its SDK, which no registry serves: the members that the plug-in
// calls, and an in-memory server that holds objects, types and user states and really writes what is set.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ascon.Pilot.Common;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.DataModifier;

namespace Ascon.Pilot.Common
{
    public enum RelationType
    {
        Target
    }
}

namespace Ascon.Pilot.DataClasses
{
    public record AttributeValue(DateTime? DateValue = null, int? IntValue = null);

    public record ChildRef(Guid ObjectId);

    public record Relation(RelationType Type, Guid TargetId);

    public record FileRef(List<string> SignatureRequests);

    public record FilesSnapshot(List<FileRef> Files);

    public record INUserState(Guid Id, string Name);

    public record Metadata(IReadOnlyList<INUserState> UserStates);

    public record INType(string Name, bool IsTask)
    {
        public bool IsTaskType() => IsTask;
    }

    public class INObject
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int TypeId { get; init; }
        public Guid? NextTaskState { get; init; }
        public Dictionary<string, AttributeValue> Attributes { get; } = new();
        public List<ChildRef> Children { get; } = new();
        public List<Relation> Relations { get; } = new();
        public List<FilesSnapshot> PreviousFileSnapshots { get; } = new();

        public Guid? GetNextTaskState() => NextTaskState;
    }
}

namespace Ascon.Pilot.DataModifier
{
    public interface IModifierBackend
    {
        INObject GetObject(Guid id);
        IReadOnlyDictionary<int, INType> GetTypes();
        Metadata GetMetadata();
    }

    public interface IModifierBase
    {
        ObjectEditor EditObject(INObject obj);
    }

    public record ObjectEditor(INObject Object)
    {
        public ObjectEditor SetAttribute(string name, DateTime value)
        {
            Object.Attributes[name] = new AttributeValue(value);
            return this;
        }
    }

    public class MemoryServer(params INObject[] objects) : IModifierBackend, IModifierBase
    {
        private readonly Dictionary<Guid, INObject> _objects = objects.ToDictionary(x => x.Id);

        public Dictionary<int, INType> Types { get; } = new();
        public List<INUserState> UserStates { get; } = new();

        public INObject GetObject(Guid id) => _objects[id];
        public IReadOnlyDictionary<int, INType> GetTypes() => Types;
        public Metadata GetMetadata() => new(UserStates);
        public ObjectEditor EditObject(INObject obj) => new(_objects[obj.Id]);
    }
}

namespace Ascon.Pilot.ServerExtensions.SDK
{
    public interface IServerActivity
    {
        string Name { get; }
        Task RunAsync(IModifierBase modifier, IModifierBackend backend, IServerActivityContext serverActivityContext, IAutomationEventContext automationEventContext);
    }

    public interface IServerActivityContext
    {
        IReadOnlyDictionary<string, object> Params { get; }
    }

    public interface IAutomationEventContext
    {
        INObject Source { get; }
    }

    public record ActivityContext(IReadOnlyDictionary<string, object> Params, INObject Source) : IServerActivityContext, IAutomationEventContext;
}
