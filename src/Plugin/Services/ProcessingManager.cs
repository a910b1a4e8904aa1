/*
 * Connects the application's project layers to a remote processing service and mirrors that
 * service's tasks for this application ID into in-memory groups keyed by a tag. Initialize starts
 * an asynchronous connection, so it returns before a client exists; results arrive later through
 * AvailabilityChanged. Client callbacks pass through RunInternalAction into LoadOrReleaseData or
 * TakeCareOf, which change taskGroupsByTag under atomicityLock and then recompute the task counts.
 * Tags take the form "PROJECT=name{guid}:LAYER=name{guid}[:ID=x]", built by CreateTaskInfoTag and
 * read back by ParseTag. Tasks enqueued under the same tag are chained, each listing the previous
 * one as its parent, except for live-tracker parameters.
 */
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.DataStructures;
using Maps.Common.PerseusBase.Settings;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System;
using BraroTec.ProcessingService.Service;
using BraroTec.ProcessingService.Service.Proxy;
using BraroTec.ProcessingService.TaskDefinitions;
using BraroTec.ProcessingService.TaskDefinitions.Enums;
using BraroTec.ProcessingService.TaskDefinitions.Events;
using EventArgs = Rendario.Applications.Perseus.Base.Types.EventArgs<bool>;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using BraroTec.ProcessingService.Service.DataContracts;
using BraroTec.ProcessingService.TaskDefinitions.DataStructures;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.IO;
using System.Configuration;
using Rendario.Applications.Perseus.ProcessingManager.Properties;
using System.Text.RegularExpressions;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class ProcessingManager : IProcessingManagerService, IDisposable
    {
        #region Constants
        /// <summary>
        /// Identifies this application's tasks on the shared service; TakeCareOf ignores any task
        /// whose ApplicationId differs, and every query and abort by tag is scoped to it.
        /// </summary>
        public const string ApplicationID = "Maps";
        /// <summary>
        /// Looked up in the directory of the executing assembly; when it is absent no client is
        /// created, and IsAvailable stays false.
        /// </summary>
        private const string ConfigurationFileName = "ProcessingManager.Client.config";
        #endregion

        #region Fields

        /// <summary>
        /// Null until the asynchronous connect completes, and set back to null by DisconnectService
        /// on a background thread; IsAvailable checks for null before calling it.
        /// </summary>
        private IProcessingService serviceClient;
        private readonly IProjectService projectService;
        private readonly ILayersManagerService layersManagerService;
        private readonly IProcessingServiceSettings processingServiceSettings;
        private readonly IInfoService infoService;
        /// <summary>
        /// Keyed by the full group tag string; adds and removes happen under atomicityLock, while
        /// TaskGroups and GetTaskGroupInfo read Values without it.
        /// </summary>
        private readonly ConcurrentDictionary<string, ProcessingTaskGroupInfo> taskGroupsByTag;
        /// <summary>
        /// Holds the ID of the last task enqueued per group tag, which GetParentTaskIds returns as
        /// the parent of the next task with that tag.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> lastTaskIdsPerTileset = new ConcurrentDictionary<string, int>();
        private bool useProcessingService;
        private bool isLoading;

        /// <summary>
        /// Object used for lock clauses (multithread access)
        /// </summary>
        private readonly object atomicityLock = new object();

        private bool disposed;
        private EventHandler<LayerEventArgs> layerRemovedHandler;
        #endregion

        #region Properties
        /// <summary>
        /// Returns a new list on each call, so groups added or removed later do not change a list
        /// already handed out.
        /// </summary>
        public IList<ITaskGroupInfo> TaskGroups
        {
            get
            {
                return taskGroupsByTag.Values.ToList<ITaskGroupInfo>();
            }
        }

        /// <summary>
        /// Set only by UpdateTaskCounts, as the sum of TaskCount over all current groups.
        /// </summary>
        public int TaskCount
        {
            get;
            private set;
        }

        public int AlreadyProcessedTaskCount
        {
            get;
            private set;
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Fields are assigned before the null checks, and infoService and
        /// processingServiceSettings are not checked; a null settings object only shows up as a
        /// logged error when connecting.
        /// </summary>
        public ProcessingManager(IProjectService projectManager, ILayersManagerService layersManagerService, IProcessingServiceSettings processingServiceSettings, IInfoService infoService)
        {
            this.projectService = projectManager;
            this.layersManagerService = layersManagerService;
            this.processingServiceSettings = processingServiceSettings;
            this.infoService = infoService;

            if (projectManager == null)
            {
                throw new ArgumentNullException("projectManager", "Project manager not available.");
            }

            if (layersManagerService == null)
            {
                throw new ArgumentNullException("layersManagerService", "Layers service not available.");
            }

            taskGroupsByTag = new ConcurrentDictionary<string, ProcessingTaskGroupInfo>();
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Order matters: the layer handler is attached first, then the task parameter assembly is
        /// loaded, then the connection starts; ConnectToService is async void, so this returns
        /// before the client is ready.
        /// </summary>
        public void Initialize()
        {
            // The lambda is kept so Dispose can detach it.
            layersManagerService.LayerRemoved += layerRemovedHandler = (o, e) => LayersManagerService_LayerRemoved(e.Layer);
            InitializeTypes();
            ConnectToService();
        }
        #endregion

        #region IProcessingManagerService Members

        /// <summary>
        /// The setter raises UseProcessingServiceChanged only on a real change; this class does not
        /// read the flag anywhere else.
        /// </summary>
        public bool UseProcessingService
        {
            get
            {
                return useProcessingService;
            }

            set
            {
                if (value != useProcessingService)
                {
                    useProcessingService = value;

                    if (UseProcessingServiceChanged != null)
                        UseProcessingServiceChanged(this, useProcessingService);
                }
            }
        }

        /// <summary>
        /// Fires when processing service state toggling has occurred
        /// </summary>
        public event EventHandler<bool> UseProcessingServiceChanged;

        /// <summary>
        /// Queries the client each time, so the answer can change between two reads without any
        /// event having fired yet.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                return serviceClient != null && serviceClient.IsAvailable();
            }
        }

        /// <summary>
        /// Set to true and then false by LoadData around a reload; LoadingStatusChanged fires only
        /// when the value actually changes.
        /// </summary>
        public bool IsLoading
        {
            get
            {
                return isLoading;
            }
            set
            {
                if (isLoading != value)
                {
                    isLoading = value;

                    if (LoadingStatusChanged != null)
                        LoadingStatusChanged(this, isLoading);
                }
            }
        }

        /// <summary>
        /// Fires when the processing service client could not be initialized, or aborted.
        /// </summary>
        public event EventHandler<EventArgs<bool>> AvailabilityChanged;

        public event EventHandler<EventArgs<ITaskInfo>> TaskProcessingChanged;

        public event EventHandler<EventArgs<ITaskGroupInfo>> TaskGroupAdded;

        public event EventHandler<EventArgs<ITaskGroupInfo>> TaskGroupRemoved;

        /// <summary>
        /// Fires for active tasks assigned to this application when the state changes.
        /// </summary>
        public event EventHandler<TaskEventArgs> TaskStateChanged;

        /// <summary>
        /// Fires when the 'isLoading' has changed, whether true or false.
        /// 'isLoading' is true during reload of ProcessingManager TaskGroups
        /// from ProcessingService on connection of a GUI client.
        /// </summary>
        public event EventHandler<bool> LoadingStatusChanged;

        public event EventHandler<IList<TaskInfo>> TasksLoaded;

        /// <summary>
        /// Returns the task group associated with a project's layer
        /// </summary>
        /// <param name="layer">The perseus project layer the created task belonged to.</param>
        /// <returns>The corresponding <see cref="ITaskGroupInfo"/> value.</returns>
        public ITaskGroupInfo GetTaskGroupInfo(TileLayerInfo layer, string processingIdentification = null)
        {
            // Returns null while the service is unavailable, even though ReleaseData may not yet
            // have emptied the groups.
            if (!IsAvailable)
            {
                return null;
            }
            else
            {
                // Both the layer Guid and the identification must match, so a group created with
                // an ID is found only when that same identification is passed.
                return taskGroupsByTag.Values.FirstOrDefault(taskGroup => taskGroup.LayerGuid == layer.Guid && taskGroup.Identification == processingIdentification);

            }
        }

        public ITaskGroupInfo GetTaskGroupInfo(ITaskInfo task)
        {
            // Matches only a non-empty string GroupTag; a null task, a non-string tag or an
            // unavailable service all yield null.
            if (IsAvailable && task?.GroupTag is string groupTag && !string.IsNullOrEmpty(groupTag))
            {
                return taskGroupsByTag.Values.FirstOrDefault(taskGroup => taskGroup.GroupTag == groupTag);
            }

            return null;
        }

        public bool TryEnqueueTask(TileLayerInfo layer, object parametersObject, out ITaskInfo result, TaskPriority priority = TaskPriority.Default, string processingIdentification = null)
        {
            // Throws a plain Exception when no project is loaded, before any argument is checked.
            CheckProjectLoaded();

            if (layer == null)
            {
                throw new ArgumentNullException("layer");
            }

            if (parametersObject == null)
            {
                throw new ArgumentNullException("parametersObject");
            }

            // Only TaskParameters subclasses are accepted; any other object is logged and rejected
            // with ArgumentException.
            if (!(parametersObject is TaskParameters parameters))
            {
                Log.Info("Unknown or unsupported task parameters:" + (parametersObject != null ? parametersObject.ToString() : null));
                throw new ArgumentException("Unknown or unsupported task parameters.");
            }

            // When the service is unavailable, the method skips to the end and returns false with
            // a null result, without throwing.
            if (IsAvailable)
            {
                try
                {
                    ProjectInfo projectInfo = infoService.GetProjectInfo(layer);
                    if (projectInfo == null)
                    {
                        Log.Warning($"Project info has not been found for layer {layer}.");
                        result = null;
                        return false;
                    }

                    // For project "Alpha" {G1}, layer "Roads" {G2} and identification "v", the tag
                    // is "PROJECT=Alpha{G1}:LAYER=Roads{G2}:ID=v"; it both names the server-side
                    // group and keys taskGroupsByTag.
                    string groupTag = CreateTaskInfoTag(layer, projectInfo, processingIdentification);

                    // Create new group if necessary.
                    var groupContract = new GroupCreationContract
                    {
                        DisplayName = CreateTaskDisplayName(layer, projectInfo),
                        Tag = groupTag
                    };

                    // Create dependents.
                    var taskCreationContract = new TaskCreationContract
                    {
                        Parameters = parameters,
                        Priority = priority,
                        Dependencies = new TaskDependencyCreationContract(
                            onlyIfParentSuccess: false,
                            parentIds: GetParentTaskIds(groupTag, parameters))
                    };

                    // Create task.
                    int newTaskId = serviceClient.TryEnqueueTask(taskCreationContract, groupContract, ApplicationID);

                    // The service signals a rejected enqueue by returning -1; nothing is recorded
                    // as a parent in that case.
                    if (newTaskId == -1)
                    {
                        Log.Warning($"Task wasn't enqueued, server returned task ID {newTaskId}.");
                        result = null;
                        return false;
                    }

                    // Records the new ID so that the next task enqueued under this tag depends on
                    // it; this must run before the info fetch, whose failure is only logged.
                    SetParent(groupTag, parameters, newTaskId);

                    ProcessingTaskInfo newTask = null;
                    // The task is already on the server by this point, so a failure here still
                    // returns true, with a null result.
                    try
                    {
                        TaskInfo newTaskInfo = serviceClient.GetTaskInfo(newTaskId);
                        newTask = TakeCareOf(newTaskInfo);
                    }
                    catch (Exception exc)
                    {
                        Log.Error($"Task {newTaskId} enqueued successfully, but processing of its info failed:" + exc);
                    }

                    result = newTask;
                    return true;
                }
                catch (Exception ex)
                {
                    // Reached for failures before or during the enqueue call, or in SetParent; the
                    // result is then false and null.
                    Log.Warning("Task wasn't enqueued: " + ex);
                }
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Abort the task.
        /// </summary>
        /// <param name="task" cref="ITaskInfo">The task to be aborted.</param>
        /// <returns>True if the task was successfull abortet. Otherwise false.</returns>
        public bool AbortTask(ITaskInfo task)
        {
            // Wraps the single ID for the list overload, which does the abort and refreshes the
            // local state.
            return AbortTasks(new List<int> { task.ID });
        }

        public bool AbortTaskGroup(ITaskGroupInfo taskGroup)
        {
            if (IsAvailable)
            {
                // Asks the service for every task ID of this application that has the group's tag,
                // which can include tasks never mirrored locally.
                List<int> tasksToAbort = serviceClient.GetAllTasksForApplicationIdTag(ApplicationID, taskGroup.GroupTag);
                return AbortTasks(tasksToAbort);
            }

            return false;
        }

        public bool AbortTasks(IEnumerable<ITaskInfo> tasksToAbort)
        {
            List<int> idsToAbort = (from x in tasksToAbort select x.ID).ToList();
            return AbortTasks(idsToAbort);
        }

        /// <summary>
        /// Returns true whenever the service is available, whatever the IDs were; exceptions from
        /// the client are not caught here.
        /// </summary>
        private bool AbortTasks(List<int> idsToAbort)
        {
            if (IsAvailable)
            {
                serviceClient.AbortAndRemoveTasksFromQueue(idsToAbort);
              
                // Reflect task removal in internal state.
                foreach (int taskId in idsToAbort)
                {
                    // Each aborted ID is fetched again after the abort, so TakeCareOf applies the
                    // server's resulting state to the local group.
                    TaskInfo taskAbortedOrRemoved = serviceClient.GetTaskInfo(taskId);
                    TakeCareOf(taskAbortedOrRemoved);
                }

                return true;
            }

            return false;
        }

        public Dictionary<int, bool> UpdateTasksInGroup(ITaskGroupInfo taskGroup, List<string> taskParametersNames, Dictionary<string, object> dictionary)
        {
            if (IsAvailable)
            {
                // Passes the service's per-task result through unchanged; the return is null when
                // the service is unavailable.
                return serviceClient.UpdateAllTasksForApplicationIdTag(ApplicationID, taskGroup.GroupTag, taskParametersNames, dictionary);
            }

            return null;
        }

        public bool TryParseTag(string tag, out Guid projectGuid, out Guid layerGuid)
        {
            // ParseTag returns null only when parsing throws, so a tag lacking a PROJECT or LAYER
            // part still succeeds and leaves that Guid at its default value.
            var tagInfo = ParseTag(tag);
            if (tagInfo != null)
            {
                projectGuid = tagInfo.ProjectGuid;
                layerGuid = tagInfo.LayerGuid;
                return true;
            }

            projectGuid = Guid.Empty;
            layerGuid = Guid.Empty;
            return false;
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing false, both the unsubscribe and the disconnect are skipped; the disposed
        /// flag makes any further call do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    layersManagerService.LayerRemoved -= layerRemovedHandler;
                    DisconnectService();
                }

                disposed = true;
            }
        }
        #endregion

        #region Private helper methods
        private static void InitializeTypes()
        {
            // Loads the assembly that defines VsTaskParameters from its own file location.
            Assembly.LoadFrom(typeof(VsTaskParameters).Assembly.Location);
        }

        /// <summary>
        /// Splits the tag on ':' and matches each part as name=value{guid}; for "LAYER=Roads{G2}"
        /// group 1 is "LAYER", group 2 "Roads" and group 4 "G2". Parts with unknown names are
        /// ignored.
        /// </summary>
        private static TagInfo ParseTag(string taskTag)
        {
            var tagInfo = new TagInfo();
            // Group 3, the braced Guid, is optional, so "ID=v" matches with an empty group 4; for
            // PROJECT or LAYER an empty group 4 makes Guid.Parse throw.
            var regex = new Regex(@"^(.*?)\=(.*?)({(.*?)})?$");
            try
            {
                var parts = taskTag.Split(':');
                foreach (var part in parts)
                {
                    var match = regex.Match(part);
                    switch (match.Groups[1].Value)
                    {
                        case "PROJECT":
                            tagInfo.ProjectName = match.Groups[2].Value;
                            tagInfo.ProjectGuid = Guid.Parse(match.Groups[4].Value);
                            break;
                        case "LAYER":
                            tagInfo.LayerName = match.Groups[2].Value;
                            tagInfo.LayerGuid = Guid.Parse(match.Groups[4].Value);
                            break;
                        case "ID":
                            tagInfo.Identification = match.Groups[2].Value;
                            break;
                    }
                }
            }
            catch
            {
                // Any exception, including a null tag failing in Split or a bad Guid, turns into a
                // null result instead of a partial TagInfo.
                return null;
            }

            return tagInfo;
        }

        private async void ConnectToService()
        {
            try
            {
                // The client configuration is read from beside this assembly, not from the
                // application's working directory.
                string configurationFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), ConfigurationFileName);
                string address = processingServiceSettings.ServiceAddress;
                int portNum = processingServiceSettings.ServicePort;

                // Values from the config file's appSettings are used only when the settings have
                // no address; in that case the port also comes from the file if present.
                if (string.IsNullOrEmpty(processingServiceSettings.ServiceAddress))
                { 
                    var serviceAddress = GetAppSettings("ProcessingServiceAddress");
                    if (serviceAddress != null && !string.IsNullOrEmpty(serviceAddress))
                    {
                        address = serviceAddress;
                    }
                    var servicePort = GetAppSettings("ProcessingServicePort");
                    if (servicePort != null && !string.IsNullOrEmpty(servicePort))
                    {
                        // A non-numeric port throws here and lands in the catch below, so no
                        // client is created.
                        portNum = int.Parse(servicePort);
                    }
                }
                // The resolved address and port are written back into the shared settings even
                // when they came from the settings unchanged.
                processingServiceSettings.ServiceAddress = address;
                processingServiceSettings.ServicePort = portNum;

                if (File.Exists(configurationFile))
                {
                    // Handlers are attached only after the client constructor finishes on the
                    // thread pool; this method raises AvailabilityChanged but never calls
                    // LoadData, so an initial load comes from a later client event or
                    // LoadDataIfConnected.
                    serviceClient = await CreateAndConnectClientAsync(configurationFile, address, portNum);
                    serviceClient.AvailabilityChanged += Client_AvailabilityChanged;
                    serviceClient.TaskStateChanged += Client_TaskStateChanged;
                    serviceClient.TaskProgressChanged += Client_TaskProgressChanged;
                }
                else
                {
                    Log.Warning("'ProcessingManager.Client.config' ProcessingService configuration file not found.");
                }
            }
            catch (Exception ex)
            {
                // async void: an error thrown here would reach no caller and end the process.
                Log.Error("ProcessingService client could not be created.", ex);
            }

            // Raised even without a config file or client, so listeners learn the service is unavailable.
            OnAvailabilityChanged();
        }

        /// <summary>
        /// Returns at once; unregistering and disposing run on a background task, any errors there
        /// are swallowed, and IsAvailable can stay true until that task clears the field.
        /// </summary>
        private void DisconnectService()
        {
            if (serviceClient != null)
            {
                Task.Run(() =>
                {
                    try
                    {
                        serviceClient.UnregisterClient();
                    }
                    catch
                    {
                    }

                    try
                    {
                        (serviceClient as IDisposable)?.Dispose();
                    }
                    catch
                    {

                    }

                    serviceClient = null;
                });
            }
        }

        private async Task<ProcessingServiceClient> CreateAndConnectClientAsync(string filePath, string address, int port)
        {
            // Runs the client constructor on the thread pool, so the work it does while connecting
            // does not block the caller.
            return await Task.Run(() => new ProcessingServiceClient(filePath, address, port));
        }

        /// <summary>
        /// Listeners hear about the new availability before the groups are reloaded or cleared.
        /// </summary>
        private void UpdateAvailability()
        {
            OnAvailabilityChanged();
            LoadOrReleaseData();
        }

        /// <summary>
        /// The event arguments are ignored; the new state is read back through IsAvailable.
        /// </summary>
        private void Client_AvailabilityChanged(object sender, AvailabilityEventArgs e)
        {
            RunInternalAction(UpdateAvailability);
        }

        private void Client_TaskStateChanged(object sender, TaskEventArgs e)
        {
            // Errors while merging the task are logged by RunInternalAction, so TaskStateChanged
            // below is still raised.
            RunInternalAction(
                () =>
                    {
                        TakeCareOf(e.TaskInfo);
                    });

            // Raised for every event the client delivers, whether or not TakeCareOf accepted the
            // task.
            TaskStateChanged?.Invoke(this, e);
        }

        private void Client_TaskProgressChanged(object sender, TaskEventArgs e)
        {

        }

      
        /// <summary>
        /// Loads processing data if client is available, and relases otherwise
        /// </summary>
        private void LoadOrReleaseData()
        {
            // An automatic reload cannot be cancelled, since it passes CancellationToken.None.
            if (IsAvailable)
            {
                LoadData(CancellationToken.None);
            }
            else
            {
                ReleaseData();
            }
        }

        /// <summary>
        /// Empties every group and drops all of them without raising TaskGroupRemoved; listeners
        /// learn of the change only from AvailabilityChanged.
        /// </summary>
        private void ReleaseData()
        {
            Log.Warning("[+] PS offline, releasing tasks");

            lock (atomicityLock)
            {
                foreach (var taskGroup in taskGroupsByTag.Values)
                {
                    taskGroup.Clear();
                    taskGroup.TaskChanged -= TaskGroup_OnTaskChanged;
                }
                taskGroupsByTag.Clear();
                UpdateTaskCounts();
            }

            Log.Info("[-] PS offline, release completed");
        }

        /// <summary>
        /// Cancellation surfaces as OperationCanceledException inside LoadData, where it is logged
        /// as a failed reload; tasks merged before that point stay, and TasksLoaded is not raised.
        /// </summary>
        public void LoadDataIfConnected(CancellationToken cancellationToken)
        {
            if (IsAvailable)
            {
                LoadData(cancellationToken);
            }
        }

        /// <summary>
        /// Reloads processing data
        /// </summary>
        private void LoadData(CancellationToken cancellationToken)
        {
            try
            {
                // The finally block resets this flag on success, failure and cancellation alike.
                IsLoading = true;
                Log.Warning("[+] PS online, reloading tasks");

                List<int> taskIds = serviceClient.GetAllTasksForApplicationId(ApplicationID);
                // The IDs are sorted in ascending order, so tasks are merged in ID order, for
                // example 3, 7, 12.
                taskIds.Sort();
                List<TaskInfo> taskInfos = new List<TaskInfo>();
                foreach (int taskId in taskIds)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    TaskInfo task = serviceClient.GetTaskInfo(taskId);
                    taskInfos.Add(task);

                    // Each task is merged as soon as it is fetched, so groups appear one by one
                    // while the reload is still running.
                    TakeCareOf(task);
                }

                // The list holds every fetched task, including those TakeCareOf skipped because
                // their layer is missing from the current project.
                TasksLoaded?.Invoke(this, taskInfos);

                Log.Info("[-] PS online, reload completed");
            }
            catch (Exception ex)
            {
                Log.Error("[-] PS online, reload failed", ex);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Returns null for a null task, a task of another application, an unparsable tag, or a
        /// layer that is missing from the open project; otherwise it returns the group's view of
        /// the task.
        /// </summary>
        private ProcessingTaskInfo TakeCareOf(TaskInfo taskInfo)
        {
            if (taskInfo == null || taskInfo.ApplicationId != ApplicationID)
            {
                return null;
            }

            string groupTag = taskInfo.GroupingTag;

            TagInfo taskTagInfo = ParseTag(groupTag);
            if (!CheckTaskLayerExists(taskTagInfo))
            {
                return null;
            }

            // Looking up and creating the group share the lock, so two callbacks for a new tag
            // cannot create two groups; TaskGroupAdded handlers run while the lock is held.
            lock (atomicityLock)
            {
                ProcessingTaskGroupInfo taskGroup;
                taskGroupsByTag.TryGetValue(groupTag, out taskGroup);
                if (taskGroup == null)
                {
                    // create tag group
                    taskGroup = new ProcessingTaskGroupInfo(groupTag, taskTagInfo);

                    // forward events to the world
                    taskGroup.TaskChanged += TaskGroup_OnTaskChanged;

                    // save group
                    taskGroupsByTag[groupTag] = taskGroup;

                    // inform the external world
                    OnTaskGroupAdded(taskGroup);
                }

                var task = taskGroup.TakeCareOf(taskInfo, taskTagInfo);
                // Recomputed on every merge, so TaskCount and AlreadyProcessedTaskCount stay
                // current for each change.
                UpdateTaskCounts();
                return task;
            }
        }

        /// <summary>
        /// Removes every group whose layer Guid matches and raises TaskGroupRemoved for each one;
        /// the parent entries in lastTaskIdsPerTileset are kept.
        /// </summary>
        private void ClearTaskGroupsForLayer(ILayer layer)
        {
            lock (atomicityLock)
            {
                // ConcurrentDictionary.Values returns a snapshot, so removing entries inside the
                // loop does not disturb this enumeration.
                var layerTaskGroups = taskGroupsByTag.Values.Where(taskGroup => taskGroup.LayerGuid == layer.Guid);
                foreach (var taskGroup in layerTaskGroups)
                {
                    string groupTag = taskGroup.GroupTag;

                    ProcessingTaskGroupInfo removedGroup;
                    taskGroupsByTag.TryRemove(groupTag, out removedGroup);
                    if (removedGroup != null)
                    {
                        removedGroup.Clear();
                        removedGroup.TaskChanged -= TaskGroup_OnTaskChanged;
                        OnTaskGroupRemoved(removedGroup);
                    }
                }

                UpdateTaskCounts();
            }
        }

        /// <summary>
        /// Rejects a task only when its tag cannot be parsed, or when it names the open project but
        /// a layer that project lacks.
        /// </summary>
        private bool CheckTaskLayerExists(TagInfo tagInfo)
        {
            if (tagInfo == null)
            {
                return false;
            }

            var project = projectService.CurrentProject;
            // With no project loaded, or a tag for project G9 while project G1 is open, the result
            // is true; for G1 with an unknown layer it is false.
            return (project == null) || project.Guid != tagInfo.ProjectGuid || project.FindLayer(tagInfo.LayerGuid) != null;
        }

        /// <summary>
        /// Update statistics.
        /// </summary>
        private void UpdateTaskCounts()
        {
            // Note: It could be a little slow for the UI since the 'UpdateTaskCounts'
            // is being called every time that as task is added or removed.

            this.TaskCount = taskGroupsByTag.Values.Sum(taskGroup => taskGroup.TaskCount);
            // Both sums are read without their own lock; callers other than the constructor hold
            // atomicityLock when they call this.
            this.AlreadyProcessedTaskCount = taskGroupsByTag.Values.Sum(taskGroup => taskGroup.AlreadyProcessedCount);
        }

        /// <summary>
        /// The doubled braces in the format emit literal braces around each Guid, which ParseTag's
        /// regex then reads back as group 4.
        /// </summary>
        public static string CreateTaskInfoTag(TileLayerInfo layer, ProjectInfo projectInfo, string processingIdentification)
        {
            string tag = string.Format("PROJECT={0}{{{1}}}:LAYER={2}{{{3}}}", projectInfo.DisplayName, projectInfo.Guid, layer.DisplayName, layer.Guid);
            if (!string.IsNullOrEmpty(processingIdentification))
            {
                tag += ":ID=" + processingIdentification;
            }

            return tag;
        }

        public static string CreateTaskDisplayName(TileLayerInfo layer, ProjectInfo projectInfo)
        {
            // For project "Alpha" and layer "Roads" this gives "Alpha: Roads".
            return projectInfo.DisplayName + ": " + layer.DisplayName;
        }
    
        #endregion

        #region Private event handlers
        private void CheckProjectLoaded()
        {
            // Throws a plain Exception, so callers of TryEnqueueTask cannot separate this case by
            // exception type.
            if (projectService?.CurrentProject == null)
            {
                throw new Exception("Service not available. No project loaded.");
            }
        }


        private void LayersManagerService_LayerRemoved(ILayer layer)
        {
            // Wrapped so that a failure while clearing groups is logged and is not passed back to
            // the layer service that raised the event.
            RunInternalAction(
                () =>
                    {
                        ClearTaskGroupsForLayer(layer);
                    });
        }
 
        /// <summary>
        /// Swallows and logs every exception, so callers never learn whether the action succeeded.
        /// </summary>
        private void RunInternalAction(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
            }
        }
        #endregion

        #region Private event raisers
        private void OnAvailabilityChanged()
        {
            // IsAvailable is read again at the moment the event is raised, so listeners get the
            // current state, not the state that triggered the call.
            if (AvailabilityChanged != null)
                AvailabilityChanged(this, new EventArgs(IsAvailable));
        }

        private void OnTaskGroupAdded(ITaskGroupInfo taskGroup)
        {
            if (TaskGroupAdded != null)
                TaskGroupAdded(this, new EventArgs<ITaskGroupInfo>(taskGroup));
        }

        private void OnTaskGroupRemoved(ITaskGroupInfo taskGroup)
        {
            if (TaskGroupRemoved != null)
                TaskGroupRemoved(this, new EventArgs<ITaskGroupInfo>(taskGroup));
        }

        private void TaskGroup_OnTaskChanged(object sender, EventArgs<ITaskInfo> eventArgs)
        {
            // The group's arguments are passed on unchanged, with this manager as the sender in
            // place of the group.
            if (TaskProcessingChanged != null)
                TaskProcessingChanged(this, eventArgs);
        }
        #endregion

        #region Utilities
        /// <summary>
        /// Opens the executing assembly's path with ".config" appended on every call; a missing key
        /// yields null.
        /// </summary>
        private string GetAppSettings(string name)
        {
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();

            map.ExeConfigFilename = Assembly.GetExecutingAssembly().Location + ".config";

            var cfg = ConfigurationManager.OpenMappedExeConfiguration(map,
                                      ConfigurationUserLevel.None);

            return cfg.AppSettings.Settings[name]?.Value;
        }
        #endregion

        /// <summary>
        /// IDs of the task that must complete prior to the task with the specified paramaters.
        /// </summary>
        private int[] GetParentTaskIds(string groupTag, TaskParameters taskParameters)
        {
            // With no tag there is nothing to chain on, so the task has no parent.
            if (string.IsNullOrWhiteSpace(groupTag))
            {
                return new int[0];
            }

            // Live-tracker tasks never wait on earlier tasks and, through SetParent, never become
            // parents themselves.
            if (taskParameters is LiveTrackerTaskParameters)
            {
                return new int[0];
            }

            // If task 41 was the last one enqueued under this tag, the new task gets parent IDs
            // {41}; the first task of a tag gets none.
            if (lastTaskIdsPerTileset.TryGetValue(groupTag, out int lastTaskId))
            {
                return new []{lastTaskId};
            }

            return new int[0];
        }

        private void SetParent(string groupTag, TaskParameters taskParameters, int parentId)
        {
            // Covers the -1 rejection value and any other ID below 1.
            if (parentId < 1)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(groupTag))
            {
                return;
            }

            if (taskParameters is LiveTrackerTaskParameters)
            {
                return;
            }
            
            // Overwrites the previous entry, so tasks 41, 42 and 43 under one tag form a chain in
            // which each depends only on the one before it.
            lastTaskIdsPerTileset[groupTag] = parentId;
        }
    }
}
