/*
 * Holds one task's ID, group tag, layer and parameters, and maps the processing service's task
 * status onto the plugin's own TaskState. SetState recomputes the state from a fresh TaskInfo, and
 * the State setter raises StateChanged only when the mapped value differs from the current one.
 */
using System;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Plugins.Interfaces.Services;
using BraroTec.ProcessingService.TaskDefinitions.DataStructures;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class ProcessingTaskInfo : ITaskInfo
        {
              public int ID { get; private set; }

            public string GroupTag { get; private set; }

            public Guid LayerGuid { get; private set; }

            public object Parameters { get; private set; }

            /// <summary>
            /// Raising the event only on an actual change keeps repeated updates with the same
            /// status from notifying the group again.
            /// </summary>
            public TaskState State
            {
                get => state;
                private set
                {
                    if (state != value)
                    {
                        state = value;
                        OnStateChanged();
                    }
                }
            }

            public event EventHandler<EventArgs<TaskState>> StateChanged;

            private TaskState state;

            /// <summary>
            /// Of the TagInfo, only LayerGuid is used here; no handler can be attached yet, so the
            /// initial state assignment notifies no one.
            /// </summary>
            internal ProcessingTaskInfo(TaskInfo taskInfo, TagInfo tagInfo)
            {
                ID = taskInfo.Id;
                GroupTag = taskInfo.GroupingTag;
                Parameters = taskInfo.TaskParameters;
                State = TaskState.Unknown;
                LayerGuid = tagInfo.LayerGuid;
            }

            /// <summary>
            /// Called for both new and existing tasks, so a task's parameters and tag stay as first
            /// received while only its state follows later updates.
            /// </summary>
            internal void SetState(TaskInfo taskInfo)
            {
                State = GetTaskState(taskInfo);
            }

            /// <summary>
            /// Maps each known service status to the TaskState with the same name; any other value
            /// becomes Unknown.
            /// </summary>
            private static TaskState GetTaskState(TaskInfo taskInfo)
            {
                switch (taskInfo.Status)
                {
                    case BraroTec.ProcessingService.TaskDefinitions.Enums.TaskState.Removed:
                        return TaskState.Removed;
                    case BraroTec.ProcessingService.TaskDefinitions.Enums.TaskState.Available:
                        return TaskState.Available;
                    case BraroTec.ProcessingService.TaskDefinitions.Enums.TaskState.Failed:
                        return TaskState.Failed;
                    case BraroTec.ProcessingService.TaskDefinitions.Enums.TaskState.Completed:
                        return TaskState.Completed;
                    case BraroTec.ProcessingService.TaskDefinitions.Enums.TaskState.Processing:
                        return TaskState.Processing;
                    case BraroTec.ProcessingService.TaskDefinitions.Enums.TaskState.Pending:
                        return TaskState.Pending;
                    default:
                        return TaskState.Unknown;
                }
            }

            /// <summary>
            /// Passes the new state in the event arguments; the sender is this task.
            /// </summary>
            private void OnStateChanged()
            {
                StateChanged?.Invoke(this, new EventArgs<TaskState>(State));
            }
        }
    }
