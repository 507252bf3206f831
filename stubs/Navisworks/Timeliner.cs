// Stand-in for the Navisworks API (Navisworks is not on these machines): TimeLiner tasks and
// task types as the document holds them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api.Timeliner
{
    /// <summary>
    /// Keeps TimeLiner tasks as a tree under one unnamed folder root, and task types in a flat
    /// list. Adding or replacing a task stores the result of CreateCopy rather than the passed
    /// object. A task's status comes only from which actual dates are set: an end date means
    /// finished, a start date alone means in progress.
    /// </summary>
    public class DocumentTimeliner
    {
        private readonly GroupItem root = new FolderItem();
        private readonly List<SimulationTaskType> taskTypes = new List<SimulationTaskType>();

        /// <summary>The top-level tasks; each holds its child tasks.</summary>
        public SavedItemCollection Tasks => root.Children;

        public void TaskAddCopy(TimelinerTask task) => root.Children.Add(task.CreateCopy());

        public void TaskReplaceWithCopy(int index, TimelinerTask task) => TaskReplaceWithCopy(root, index, task);

        public void TaskReplaceWithCopy(GroupItem parent, int index, TimelinerTask task) =>
            parent.Children[index] = task.CreateCopy();

        public SimulationTaskType SimulationTaskTypeFindByDisplayName(string displayName) =>
            taskTypes.FirstOrDefault(t => t.DisplayName == displayName);

        public void SimulationTaskTypeAddCopy(SimulationTaskType taskType) =>
            taskTypes.Add((SimulationTaskType)taskType.CreateCopy());
    }

    public enum TimelinerTaskStatus { NotStarted, InProgress, Finished }

    public class TimelinerTask : GroupItem
    {
        public new TimelinerTask CreateCopy() => (TimelinerTask)base.CreateCopy();

        public string SimulationTaskTypeName { get; set; }
        public DateTime? PlannedStartDate { get; set; }
        public DateTime? PlannedEndDate { get; set; }
        public DateTime? ActualStartDate { get; set; }
        public DateTime? ActualEndDate { get; set; }
        public double? ProgressPercent { get; set; }
        public double? TotalCost { get; set; }
        public TimelinerSelection Selection { get; private set; } = new TimelinerSelection();

        /// <summary>Read from the actual dates.</summary>
        public TimelinerTaskStatus TaskStatus =>
            ActualEndDate.HasValue ? TimelinerTaskStatus.Finished
            : ActualStartDate.HasValue ? TimelinerTaskStatus.InProgress
            : TimelinerTaskStatus.NotStarted;

        internal override void CopyParts()
        {
            base.CopyParts();
            Selection = Selection.Copy();
        }
    }

    /// <summary>The model items a task is attached to.</summary>
    public class TimelinerSelection
    {
        private ModelItemCollection items = new ModelItemCollection();

        public bool HasExplicitSelection => items.Count > 0;

        public void CopyFrom(IEnumerable<ModelItem> source) => items = new ModelItemCollection(source);

        internal TimelinerSelection Copy() => new TimelinerSelection { items = new ModelItemCollection(items) };
    }

    public enum SimulationAppearanceMode { Default, Hidden }

    public class SimulationStatus
    {
        public SimulationAppearanceMode AppearanceMode { get; set; }
    }

    /// <summary>How a task's items look before, during and after it.</summary>
    public class SimulationTaskType : SavedItem
    {
        public SimulationStatus SimulationStartStatus { get; set; }
        public SimulationStatus StartStatus { get; set; }
        public SimulationStatus EndStatus { get; set; }
    }
}
