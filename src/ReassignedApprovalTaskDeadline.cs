/*
 * Resets task deadlines after a document's signature requests are reassigned, as a Pilot server
 * activity. RunAsync reads three parameters into instance fields, and MoveDeadline reads those
 * fields later, so they must be set before any object is walked. If a parameter is missing, or the
 * source's latest previous file snapshot has no signature requests, nothing is changed. Otherwise
 * each target-related object and its task-typed descendants are passed to MoveDeadline.
 * MoveDeadline sets the deadline to the current time plus the configured day count, unless the
 * task's next state counts as completed for its type.
 */
using Ascon.Pilot.DataModifier;
using Ascon.Pilot.ServerExtensions.SDK;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using Ascon.Pilot.Common;
using Ascon.Pilot.DataClasses;
using Newtonsoft.Json.Linq;

namespace ReassignedApprovalTaskDeadline
{
    [Export(typeof(IServerActivity))]
    public class ReassignedApprovalTaskDeadline : IServerActivity
    {
        private const string DeadlineAttributeNameParam = "deadlineAttributeName";
        private const string ReapprovalDaysAttributeNameParam = "reapprovalDaysAttributeName";
        private const string CompletionStateConfigParam = "completionStateConfig";

        private string _deadlineAttributeName;
        private string _reapprovalDaysAttributeName;
        /// <summary>
        /// Maps a type name to the user-state names that count as completion for that type; types
        /// without an entry are never skipped by state.
        /// </summary>
        private Dictionary<string, List<string>> _completionStateConfig;

        public string Name => "MoveReassignedApprovalTaskDeadline";

        public Task RunAsync(IModifierBase modifier, IModifierBackend backend, IServerActivityContext serverActivityContext, IAutomationEventContext automationEventContext)
        {
            if (serverActivityContext.Params.TryGetValue(DeadlineAttributeNameParam, out var deadlineAttributeNameParam))
            {
                _deadlineAttributeName = deadlineAttributeNameParam.ToString();
            }
            else
            {
                return Task.CompletedTask;
            }

            if (serverActivityContext.Params.TryGetValue(ReapprovalDaysAttributeNameParam, out var reapprovalDaysAttributeNameParam))
            {
                _reapprovalDaysAttributeName = reapprovalDaysAttributeNameParam.ToString();
            }
            else
            {
                return Task.CompletedTask;
            }

            if (serverActivityContext.Params.TryGetValue(CompletionStateConfigParam, out var completionStateConfigParam))
            {
                // The parameter is expected to be an object whose values are arrays, for example
                // {"typeA": ["stateX", "stateY"]}.
                _completionStateConfig = GetSetOf<string>(completionStateConfigParam);
            }
            else
            {
                return Task.CompletedTask;
            }

            var source = automationEventContext.Source;
            // Only the most recent previous snapshot is checked; with no previous snapshots this
            // is null and the run ends.
            var lastFilesSnapshot = source.PreviousFileSnapshots.LastOrDefault();
            if (lastFilesSnapshot == null)
            {
                return Task.CompletedTask;
            }

            if (!lastFilesSnapshot.Files.Any(x => x.SignatureRequests.Any()))
            {
                return Task.CompletedTask;
            }

            IReadOnlyDictionary<int, INType> types = null;
            IReadOnlyList<INUserState> states = null;

            foreach (var relation in source.Relations.Where(x => x.Type == RelationType.Target))
            {
                // Types and user states are fetched once, on the first target relation, so a
                // source with no target relations makes no metadata calls.
                if (types == null)
                {
                    types = backend.GetTypes();
                    states = backend.GetMetadata().UserStates;
                }

                var @object = backend.GetObject(relation.TargetId);
                MoveDeadlineRecursively(@object, types, backend, modifier, states);
            }

            return Task.CompletedTask;
        }

        private void MoveDeadlineRecursively(INObject obj, IReadOnlyDictionary<int, INType> types, IModifierBackend backend, IModifierBase modifierBase, IReadOnlyList<INUserState> states)
        {
            MoveDeadline(obj, types, modifierBase, states);

            foreach (var child in obj.Children)
            {
                var @object = backend.GetObject(child.ObjectId);
                // Only task-typed children are descended into, so a task below a non-task child is
                // never reached.
                if (types[@object.TypeId].IsTaskType())
                {
                    MoveDeadlineRecursively(@object, types, backend, modifierBase, states);
                }
            }
        }

        private void MoveDeadline(INObject obj, IReadOnlyDictionary<int, INType> types, IModifierBase modifierBase, IReadOnlyList<INUserState> states)
        {
            var type = types[obj.TypeId];
            if (!type.IsTaskType())
            {
                return;
            }

            if (!obj.Attributes.TryGetValue(_deadlineAttributeName, out var deadline))
            {
                return;
            }

            if (!obj.Attributes.TryGetValue(_reapprovalDaysAttributeName, out var reapprovalDays))
            {
                return;
            }

            // A task whose next state id matches no known user state is not treated as completed,
            // so its deadline still moves.
            if (_completionStateConfig.TryGetValue(type.Name, out var completionStates))
            {
                var stateId = obj.GetNextTaskState();
                var userState = states.FirstOrDefault(x => x.Id == stateId);
                if (userState != null && completionStates.Contains(userState.Name))
                {
                    return;
                }
            }

            var deadlineDate = deadline.DateValue;
            // A date equal to DateTime.MaxValue's date acts as "no deadline", and such tasks keep
            // it. Tasks with no date value are also left unchanged.
            if (deadlineDate.HasValue && deadlineDate.Value.Date != DateTime.MaxValue.Date)
            {
                if (reapprovalDays.IntValue.HasValue)
                {
                    // The new deadline counts from now and not from the old deadline. For example,
                    // 3 days at 10:00 local time gives 10:00 three days later, keeping the time of
                    // day. A negative count moves the deadline back.
                    var newDeadline = DateTime.Now.AddDays(reapprovalDays.IntValue.Value);
                    modifierBase.EditObject(obj).SetAttribute(_deadlineAttributeName, newDeadline);
                }
            }
        }

        public static Dictionary<string, List<V>> GetSetOf<V>(object value)
        {
            // The value is round-tripped through Json.NET, so it can be a JObject or any object
            // that serializes to one. A value that does not serialize to a JSON object makes
            // JObject.FromObject throw.
            Dictionary<string, object> result = JObject.FromObject(value).ToObject<Dictionary<string, object>>();
            var dict = new Dictionary<string, List<V>>();
            if (result != null)
            {
                foreach (var item in result.Keys)
                {
                    // Each entry must serialize to a JSON array of V. Keys come from a dictionary,
                    // so Add never meets a duplicate.
                    var list = JArray.FromObject(result[item]).ToObject<List<V>>();
                    dict.Add(item, list);
                }
            }

            return dict;
        }
    }
}
