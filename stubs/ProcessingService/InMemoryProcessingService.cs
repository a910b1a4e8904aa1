// Stand-in for the processing service, the server that hands tasks to processing machines: one
// in-memory service for each address and port in the process. The example and the tests start and
// stop it, and set a task's status as a processing machine would.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BraroTec.ProcessingService.Service.DataContracts;
using BraroTec.ProcessingService.Service.Proxy;
using BraroTec.ProcessingService.TaskDefinitions.DataStructures;
using BraroTec.ProcessingService.TaskDefinitions.Enums;

namespace Stubs.ProcessingService
{
    public sealed class InMemoryProcessingService
    {
        private static readonly ConcurrentDictionary<string, InMemoryProcessingService> services = new ConcurrentDictionary<string, InMemoryProcessingService>();

        private readonly Dictionary<int, TaskInfo> tasks = new Dictionary<int, TaskInfo>();
        private readonly List<ProcessingServiceClient> clients = new List<ProcessingServiceClient>();
        private readonly object locker = new object();
        private int lastTaskId;
        private volatile bool isRunning;

        public static InMemoryProcessingService At(string address, int port)
        {
            return services.GetOrAdd(address + ":" + port, key => new InMemoryProcessingService());
        }

        public bool IsRunning => isRunning;

        public int ClientCount
        {
            get
            {
                lock (locker)
                {
                    return clients.Count;
                }
            }
        }

        public void Start() => SetRunning(true);

        public void Stop() => SetRunning(false);

        /// <summary>
        /// What a processing machine reports; raises TaskStateChanged when the status changes.
        /// </summary>
        public void SetStatus(int taskId, TaskState status) => ChangeStatus(new[] { taskId }, status);

        /// <summary>
        /// A copy of the stored task, a removed one too; null for an unknown id.
        /// </summary>
        public TaskInfo GetTaskInfo(int taskId)
        {
            lock (locker)
            {
                CheckRunning();
                return tasks.TryGetValue(taskId, out TaskInfo task) ? task.Copy() : null;
            }
        }

        internal void Attach(ProcessingServiceClient client)
        {
            lock (locker)
            {
                clients.Add(client);
            }
        }

        internal void Detach(ProcessingServiceClient client)
        {
            lock (locker)
            {
                clients.Remove(client);
            }
        }

        /// <summary>
        /// Gives ids ascending from 1, or -1 for a task without parameters or with a parent that the
        /// service does not hold.
        /// </summary>
        internal int TryEnqueueTask(TaskCreationContract task, GroupCreationContract group, string applicationId)
        {
            lock (locker)
            {
                CheckRunning();
                int[] parentIds = task.Dependencies?.ParentIds ?? new int[0];
                if (task.Parameters == null || parentIds.Any(id => !tasks.ContainsKey(id)))
                {
                    return -1;
                }

                var taskInfo = new TaskInfo
                {
                    Id = ++lastTaskId,
                    ApplicationId = applicationId,
                    GroupingTag = group.Tag,
                    DisplayName = group.DisplayName,
                    TaskParameters = task.Parameters.Copy(),
                    Priority = task.Priority,
                    ParentIds = parentIds,
                    Status = TaskState.Pending
                };
                tasks[taskInfo.Id] = taskInfo;
                return taskInfo.Id;
            }
        }

        /// <summary>
        /// Ids of the application's tasks that are not removed, of one tag unless it is null.
        /// </summary>
        internal List<int> GetAllTasks(string applicationId, string tag)
        {
            lock (locker)
            {
                CheckRunning();
                return Select(applicationId, tag).Select(task => task.Id).ToList();
            }
        }

        internal void AbortAndRemove(IEnumerable<int> taskIds) => ChangeStatus(taskIds, TaskState.Removed);

        /// <summary>
        /// Sets the named values on each task still waiting for a processing machine; a task that
        /// one took or finished keeps its parameters and is answered false.
        /// </summary>
        internal Dictionary<int, bool> UpdateAllTasks(string applicationId, string tag, List<string> taskParametersNames, Dictionary<string, object> values)
        {
            lock (locker)
            {
                CheckRunning();
                var result = new Dictionary<int, bool>();
                foreach (TaskInfo task in Select(applicationId, tag))
                {
                    bool waiting = task.Status == TaskState.Pending || task.Status == TaskState.Available;
                    foreach (string name in taskParametersNames.Where(name => waiting && values.ContainsKey(name)))
                    {
                        task.TaskParameters[name] = values[name];
                    }

                    result[task.Id] = waiting;
                }

                return result;
            }
        }

        private IEnumerable<TaskInfo> Select(string applicationId, string tag)
        {
            return tasks.Values.Where(task => task.ApplicationId == applicationId && (tag == null || task.GroupingTag == tag) && task.Status != TaskState.Removed);
        }

        private void SetRunning(bool running)
        {
            isRunning = running;
            foreach (ProcessingServiceClient client in AttachedClients())
            {
                client.OnAvailabilityChanged();
            }
        }

        private void ChangeStatus(IEnumerable<int> taskIds, TaskState status)
        {
            var changed = new List<TaskInfo>();
            lock (locker)
            {
                CheckRunning();
                foreach (int taskId in taskIds)
                {
                    if (tasks.TryGetValue(taskId, out TaskInfo task) && task.Status != status)
                    {
                        task.Status = status;
                        changed.Add(task.Copy());
                    }
                }
            }

            // Raised outside the lock, since clients call back into the service.
            foreach (TaskInfo task in changed)
            {
                foreach (ProcessingServiceClient client in AttachedClients())
                {
                    client.OnTaskStateChanged(task);
                }
            }
        }

        private List<ProcessingServiceClient> AttachedClients()
        {
            lock (locker)
            {
                return clients.ToList();
            }
        }

        private void CheckRunning()
        {
            if (!isRunning)
            {
                throw new InvalidOperationException("The processing service is not running.");
            }
        }
    }
}
