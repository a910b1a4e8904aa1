// Stand-in for the task definitions of the processing service's client library: only the types
// and members that the plug-in, the example and the tests use.
using System;
using System.Collections.Generic;
using BraroTec.ProcessingService.TaskDefinitions.DataStructures;
using BraroTec.ProcessingService.TaskDefinitions.Enums;

namespace BraroTec.ProcessingService.TaskDefinitions
{
    /// <summary>
    /// Parameters of a task, kept by name; a name never set reads as null.
    /// </summary>
    public abstract class TaskParameters
    {
        private Dictionary<string, object> values = new Dictionary<string, object>();

        public object this[string name]
        {
            get => values.TryGetValue(name, out object value) ? value : null;
            set => values[name] = value;
        }

        internal TaskParameters Copy()
        {
            var copy = (TaskParameters)MemberwiseClone();
            copy.values = new Dictionary<string, object>(values);
            return copy;
        }
    }

    public class VsTaskParameters : TaskParameters
    {
    }

    public class LiveTrackerTaskParameters : TaskParameters
    {
    }
}

namespace BraroTec.ProcessingService.TaskDefinitions.Enums
{
    public enum TaskState
    {
        Pending,
        Available,
        Processing,
        Completed,
        Failed,
        Removed
    }

    public enum TaskPriority
    {
        Default
    }
}

namespace BraroTec.ProcessingService.TaskDefinitions.DataStructures
{
    /// <summary>
    /// A task as the service holds it; the service hands out copies.
    /// </summary>
    public class TaskInfo
    {
        public int Id { get; set; }

        public string ApplicationId { get; set; }

        public string GroupingTag { get; set; }

        public string DisplayName { get; set; }

        public TaskParameters TaskParameters { get; set; }

        public TaskPriority Priority { get; set; }

        public int[] ParentIds { get; set; }

        public TaskState Status { get; set; }

        internal TaskInfo Copy()
        {
            var copy = (TaskInfo)MemberwiseClone();
            copy.TaskParameters = TaskParameters.Copy();
            return copy;
        }
    }
}

namespace BraroTec.ProcessingService.TaskDefinitions.Events
{
    public class TaskEventArgs : EventArgs
    {
        public TaskEventArgs(TaskInfo taskInfo)
        {
            TaskInfo = taskInfo;
        }

        public TaskInfo TaskInfo { get; }
    }

    public class AvailabilityEventArgs : EventArgs
    {
    }
}
