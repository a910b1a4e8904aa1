/*
 * Tracks the tasks that share one grouping tag and exposes totals, progress and failure state for
 * them to bound views. TakeCareOf feeds each incoming task update into a per-ID dictionary,
 * creating, updating or dropping the ProcessingTaskInfo, then recomputes the totals through
 * Update. Most properties keep their values in a name-keyed bag through Get and Set, so
 * PropertyChanged fires only when a value actually changes. The dictionary is guarded by one lock,
 * and task state changes are passed on to listeners through TaskChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Plugins.Interfaces.Services;
using BraroTec.ProcessingService.TaskDefinitions.DataStructures;

namespace Rendario.Applications.Perseus.Plugin.Services
{
 
public class ProcessingTaskGroupInfo : ITaskGroupInfo, INotifyPropertyChanged
        {
              /// <summary>
              /// Plain auto-property outside the property bag, so assigning it never raises
              /// PropertyChanged.
              /// </summary>
              public string LayerName
            {
                get; private set;
            }

            public string Identification
            {
                get => Get<string>();
                private set => Set(value);
            }

            public string CurrentActivityDescription
            {
                get => Get<string>();
                private set => Set(value);
            }

            public string GroupTag
            {
                get => Get<string>();
                private set => Set(value);
            }

            public string ProjectName
            {
                get => Get<string>();
                private set => Set(value);
            }

            public Guid ProjectGuid
            {
                get => Get<Guid>();
                private set => Set(value);
            }

            public Guid LayerGuid
            {
                get => Get<Guid>();
                private set => Set(value);
            }

            public int TaskCount
            {
                get => Get<int>();
                private set => Set(value);
            }

            public int AlreadyProcessedCount
            {
                get => Get<int>();
                private set => Set(value);
            }

            public bool HasFailedTasks
            {
                get => Get<bool>();
                private set => Set(value);
            }

            public double Progress
            {
                get => Get<double>();
                private set => Set(value);
            }

            /// <summary>
            /// Returns a new list built under the lock on each read, so callers can enumerate it
            /// while other threads change the dictionary.
            /// </summary>
            public IList<ITaskInfo> Tasks
            {
                get
                {
                    lock (locker)
                    {
                        return tasksById.Values.ToList<ITaskInfo>();
                    }
                }
            }

            public event EventHandler<EventArgs<ITaskInfo>> TaskChanged;

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Keyed by task ID and read or written only while holding locker.
            /// </summary>
            private readonly Dictionary<int, ProcessingTaskInfo> tasksById;
            /// <summary>
            /// Backing store for the Get/Set properties, keyed by the caller's member name.
            /// </summary>
            private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
            private readonly object locker = new object();

            internal ProcessingTaskGroupInfo(string groupTag, TagInfo tagInfo)
            {
                GroupTag = groupTag;
                tasksById = new Dictionary<int, ProcessingTaskInfo>();
                LayerGuid = tagInfo.LayerGuid;
                LayerName = tagInfo.LayerName;
                Identification = tagInfo.Identification;
                ProjectName = tagInfo.ProjectName;
                ProjectGuid = tagInfo.ProjectGuid;
                // With no tasks yet this sets every count to zero and Progress to 0.
                Update();
            }

            /// <summary>
            /// Returns null when the task belongs to another group; otherwise returns the created
            /// or updated task, even one that was just removed.
            /// </summary>
            internal ProcessingTaskInfo TakeCareOf(TaskInfo taskInfo, TagInfo tagInfo)
            {
                if (GroupTag != taskInfo.GroupingTag)
                {
                    return null;
                }

                ProcessingTaskInfo task;
                lock (locker)
                {
                    // A task seen for the first time is created and subscribed exactly once; later
                    // updates reuse the stored instance.
                    tasksById.TryGetValue(taskInfo.Id, out task);
                    if (task == null)
                    {
                        task = new ProcessingTaskInfo(taskInfo, tagInfo);
                        task.StateChanged += Task_OnStateChanged;
                    }

                    // The indexer adds a new entry or overwrites the existing one with the same
                    // ID.
                    tasksById[task.ID] = task;

                    // StateChanged fires synchronously from here, so TaskChanged handlers run
                    // while locker is held.
                    task.SetState(taskInfo);
                    // Removed tasks leave the dictionary and lose their handler, so later events
                    // from them are no longer passed on.
                    if (task.State == TaskState.Removed)
                    {
                        tasksById.Remove(task.ID);
                        task.StateChanged -= Task_OnStateChanged;
                    }
                }

                // Runs outside the lock because Update reads Tasks, which takes the lock itself.
                Update();

                return task;
            }

            /// <summary>
            /// Detaches this group's handler from every task before emptying the dictionary; the
            /// totals are not recomputed here.
            /// </summary>
            public void Clear()
            {
                lock (locker)
                {
                    foreach (ProcessingTaskInfo task in tasksById.Values)
                    {
                        task.StateChanged -= Task_OnStateChanged;
                    }

                    tasksById.Clear();
                }
            }

            private void Update()
            {
                // Each Tasks read takes a fresh snapshot, so the four values come from separate
                // snapshots.
                TaskCount = Tasks.Count(t => t.State != TaskState.Removed);
                AlreadyProcessedCount = Tasks.Count(t => t.State == TaskState.Completed || t.State == TaskState.Failed);
                // Example: 4 tasks with 2 completed and 1 failed give 3 / 4 = 0.75; the zero check
                // avoids 0/0, which would yield NaN.
                Progress = TaskCount == 0 ? 0 : (double)AlreadyProcessedCount / TaskCount;
                HasFailedTasks = Tasks.Any(t => t.State == TaskState.Failed);
            }

            private void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            private void OnTaskChanged(ITaskInfo task)
            {
                TaskChanged?.Invoke(this, new EventArgs<ITaskInfo>(task));
            }

            /// <summary>
            /// The sender is the ProcessingTaskInfo that raised StateChanged; a sender that is not
            /// an ITaskInfo is passed on as null.
            /// </summary>
            private void Task_OnStateChanged(object sender, EventArgs<TaskState> eventArgs)
            {
                var task = sender as ITaskInfo;
                OnTaskChanged(task);
            }

            /// <summary>
            /// Returns the stored value, or default(T) for value types and null for reference types
            /// when nothing has been stored under that name.
            /// </summary>
            private dynamic Get<T>([CallerMemberName] string propertyName = null)
            {
                if (properties.TryGetValue(propertyName, out object value))
                {
                    return value;
                }

                Type type = typeof(T);
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }

            /// <summary>
            /// Stores and notifies only on a real change, so assigning null to an unset string does
            /// nothing.
            /// </summary>
            private void Set<T>(T newValue, [CallerMemberName] string propertyName = null)
            {
                T oldValue = Get<T>(propertyName);
                if (!EqualityComparer<T>.Default.Equals(newValue, oldValue))
                {
                    properties[propertyName] = newValue;
                    OnPropertyChanged(propertyName);
                }
            }
        }
        
}
