// Stand-in for the service side of the processing service's client library: the contracts, the
// service interface and its client proxy, which talks to the in-memory service of this folder.
using System;
using System.Collections.Generic;
using BraroTec.ProcessingService.Service.DataContracts;
using BraroTec.ProcessingService.TaskDefinitions;
using BraroTec.ProcessingService.TaskDefinitions.DataStructures;
using BraroTec.ProcessingService.TaskDefinitions.Enums;
using BraroTec.ProcessingService.TaskDefinitions.Events;
using Stubs.ProcessingService;

namespace BraroTec.ProcessingService.Service.DataContracts
{
    public class GroupCreationContract
    {
        public string DisplayName { get; set; }

        public string Tag { get; set; }
    }

    public class TaskCreationContract
    {
        public TaskParameters Parameters { get; set; }

        public TaskPriority Priority { get; set; }

        public TaskDependencyCreationContract Dependencies { get; set; }
    }

    public class TaskDependencyCreationContract
    {
        public TaskDependencyCreationContract(bool onlyIfParentSuccess, int[] parentIds)
        {
            OnlyIfParentSuccess = onlyIfParentSuccess;
            ParentIds = parentIds;
        }

        public bool OnlyIfParentSuccess { get; }

        public int[] ParentIds { get; }
    }
}

namespace BraroTec.ProcessingService.Service
{
    public interface IProcessingService
    {
        event EventHandler<AvailabilityEventArgs> AvailabilityChanged;

        event EventHandler<TaskEventArgs> TaskStateChanged;

        event EventHandler<TaskEventArgs> TaskProgressChanged;

        bool IsAvailable();

        int TryEnqueueTask(TaskCreationContract task, GroupCreationContract group, string applicationId);

        TaskInfo GetTaskInfo(int taskId);

        List<int> GetAllTasksForApplicationId(string applicationId);

        List<int> GetAllTasksForApplicationIdTag(string applicationId, string tag);

        void AbortAndRemoveTasksFromQueue(List<int> taskIds);

        Dictionary<int, bool> UpdateAllTasksForApplicationIdTag(string applicationId, string tag, List<string> taskParametersNames, Dictionary<string, object> values);

        void UnregisterClient();
    }
}

namespace BraroTec.ProcessingService.Service.Proxy
{
    /// <summary>
    /// Attaches to the in-memory service at the address and port; the configuration file is not
    /// read, since no endpoint settings are needed in memory.
    /// </summary>
    public class ProcessingServiceClient : IProcessingService, IDisposable
    {
        private readonly InMemoryProcessingService service;

        public ProcessingServiceClient(string configurationFile, string address, int port)
        {
            service = InMemoryProcessingService.At(address, port);
            service.Attach(this);
        }

        public event EventHandler<AvailabilityEventArgs> AvailabilityChanged;

        public event EventHandler<TaskEventArgs> TaskStateChanged;

        // The in-memory service reports no progress.
        public event EventHandler<TaskEventArgs> TaskProgressChanged { add { } remove { } }

        public bool IsAvailable() => service.IsRunning;

        public int TryEnqueueTask(TaskCreationContract task, GroupCreationContract group, string applicationId) => service.TryEnqueueTask(task, group, applicationId);

        public TaskInfo GetTaskInfo(int taskId) => service.GetTaskInfo(taskId);

        public List<int> GetAllTasksForApplicationId(string applicationId) => service.GetAllTasks(applicationId, null);

        public List<int> GetAllTasksForApplicationIdTag(string applicationId, string tag) => service.GetAllTasks(applicationId, tag);

        public void AbortAndRemoveTasksFromQueue(List<int> taskIds) => service.AbortAndRemove(taskIds);

        public Dictionary<int, bool> UpdateAllTasksForApplicationIdTag(string applicationId, string tag, List<string> taskParametersNames, Dictionary<string, object> values) => service.UpdateAllTasks(applicationId, tag, taskParametersNames, values);

        public void UnregisterClient() => service.Detach(this);

        public void Dispose() => service.Detach(this);

        internal void OnAvailabilityChanged() => AvailabilityChanged?.Invoke(this, new AvailabilityEventArgs());

        internal void OnTaskStateChanged(TaskInfo taskInfo) => TaskStateChanged?.Invoke(this, new TaskEventArgs(taskInfo));
    }
}
