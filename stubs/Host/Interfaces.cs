// Stand-in for the host application's plug-in interfaces: only the types and members that the
// plug-in, the example and the tests use.
using System;
using System.Collections.Generic;
using System.Threading;
using BraroTec.ProcessingService.TaskDefinitions.DataStructures;
using BraroTec.ProcessingService.TaskDefinitions.Enums;
using BraroTec.ProcessingService.TaskDefinitions.Events;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces.DataStructures;
using TaskState = Rendario.Applications.Perseus.Base.Types.TaskState;

namespace Maps.Plugins.Interfaces
{
    public interface ILayer
    {
        Guid Guid { get; }
    }
}

namespace Maps.Plugins.Interfaces.Services
{
    public interface ITaskInfo
    {
        int ID { get; }

        string GroupTag { get; }

        Guid LayerGuid { get; }

        object Parameters { get; }

        TaskState State { get; }

        event EventHandler<EventArgs<TaskState>> StateChanged;
    }

    public interface ITaskGroupInfo
    {
        string GroupTag { get; }

        string Identification { get; }

        string ProjectName { get; }

        Guid ProjectGuid { get; }

        string LayerName { get; }

        Guid LayerGuid { get; }

        string CurrentActivityDescription { get; }

        int TaskCount { get; }

        int AlreadyProcessedCount { get; }

        bool HasFailedTasks { get; }

        double Progress { get; }

        IList<ITaskInfo> Tasks { get; }

        event EventHandler<EventArgs<ITaskInfo>> TaskChanged;
    }

    public class LayerEventArgs : EventArgs
    {
        public LayerEventArgs(ILayer layer)
        {
            Layer = layer;
        }

        public ILayer Layer { get; }
    }

    public interface ILayersManagerService
    {
        event EventHandler<LayerEventArgs> LayerRemoved;
    }
}

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IProject
    {
        Guid Guid { get; }

        ILayer FindLayer(Guid layerGuid);
    }

    public interface IProjectService
    {
        IProject CurrentProject { get; }
    }
}

namespace Rendario.Applications.Perseus.Plugin.Interfaces.DataStructures
{
    public class TileLayerInfo : ILayer
    {
        public Guid Guid { get; set; }

        public string DisplayName { get; set; }

        public override string ToString() => DisplayName + "{" + Guid + "}";
    }

    public class ProjectInfo
    {
        public Guid Guid { get; set; }

        public string DisplayName { get; set; }
    }
}

namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    /// <summary>
    /// What the processing manager plug-in offers the host.
    /// </summary>
    public interface IProcessingManagerService
    {
        IList<ITaskGroupInfo> TaskGroups { get; }

        int TaskCount { get; }

        int AlreadyProcessedTaskCount { get; }

        bool UseProcessingService { get; set; }

        bool IsAvailable { get; }

        bool IsLoading { get; set; }

        event EventHandler<bool> UseProcessingServiceChanged;

        event EventHandler<EventArgs<bool>> AvailabilityChanged;

        event EventHandler<EventArgs<ITaskInfo>> TaskProcessingChanged;

        event EventHandler<EventArgs<ITaskGroupInfo>> TaskGroupAdded;

        event EventHandler<EventArgs<ITaskGroupInfo>> TaskGroupRemoved;

        event EventHandler<TaskEventArgs> TaskStateChanged;

        event EventHandler<bool> LoadingStatusChanged;

        event EventHandler<IList<TaskInfo>> TasksLoaded;

        ITaskGroupInfo GetTaskGroupInfo(TileLayerInfo layer, string processingIdentification = null);

        ITaskGroupInfo GetTaskGroupInfo(ITaskInfo task);

        bool TryEnqueueTask(TileLayerInfo layer, object parametersObject, out ITaskInfo result, TaskPriority priority = TaskPriority.Default, string processingIdentification = null);

        bool AbortTask(ITaskInfo task);

        bool AbortTaskGroup(ITaskGroupInfo taskGroup);

        bool AbortTasks(IEnumerable<ITaskInfo> tasksToAbort);

        Dictionary<int, bool> UpdateTasksInGroup(ITaskGroupInfo taskGroup, List<string> taskParametersNames, Dictionary<string, object> dictionary);

        bool TryParseTag(string tag, out Guid projectGuid, out Guid layerGuid);

        void LoadDataIfConnected(CancellationToken cancellationToken);
    }

    public interface IInfoService
    {
        ProjectInfo GetProjectInfo(TileLayerInfo layer);
    }
}

namespace Maps.Common.PerseusBase.Settings
{
    public interface IProcessingServiceSettings
    {
        string ServiceAddress { get; set; }

        int ServicePort { get; set; }
    }
}
