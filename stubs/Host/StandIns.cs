// Plain implementations of the host application's services, shared by the example and the tests:
// a stand-in for the desktop map application, not a rebuild of it.
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Common.PerseusBase.Settings;
using Maps.Common.Services.Logging;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.DataStructures;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Stubs.Host
{
    public class Project : IProject
    {
        public Guid Guid { get; set; } = Guid.NewGuid();

        public string DisplayName { get; set; }

        public List<TileLayerInfo> Layers { get; } = new List<TileLayerInfo>();

        public ILayer FindLayer(Guid layerGuid) => Layers.FirstOrDefault(layer => layer.Guid == layerGuid);
    }

    public class ProjectService : IProjectService
    {
        public Project Project { get; set; }

        IProject IProjectService.CurrentProject => Project;
    }

    /// <summary>
    /// Removes a layer from the current project, then raises LayerRemoved.
    /// </summary>
    public class LayersManagerService : ILayersManagerService
    {
        private readonly ProjectService projectService;

        public LayersManagerService(ProjectService projectService)
        {
            this.projectService = projectService;
        }

        public event EventHandler<LayerEventArgs> LayerRemoved;

        public void RemoveLayer(TileLayerInfo layer)
        {
            projectService.Project.Layers.Remove(layer);
            LayerRemoved?.Invoke(this, new LayerEventArgs(layer));
        }
    }

    /// <summary>
    /// Gives the current project's info for a layer that the project holds, and null otherwise.
    /// </summary>
    public class InfoService : IInfoService
    {
        private readonly ProjectService projectService;

        public InfoService(ProjectService projectService)
        {
            this.projectService = projectService;
        }

        public ProjectInfo GetProjectInfo(TileLayerInfo layer)
        {
            Project project = projectService.Project;
            return project != null && project.Layers.Contains(layer)
                ? new ProjectInfo { Guid = project.Guid, DisplayName = project.DisplayName }
                : null;
        }
    }

    public class ProcessingServiceSettings : IProcessingServiceSettings
    {
        public string ServiceAddress { get; set; }

        public int ServicePort { get; set; }
    }

    /// <summary>
    /// Writes each message with its level to the console.
    /// </summary>
    public class ConsoleLoggingService : ILoggingService
    {
        public void LogInfo(string message, Originator originator) => Write("INFO", message, originator, null);

        public void LogWarning(string message, Originator originator, Exception exception) => Write("WARNING", message, originator, exception);

        public void LogError(string message, Originator originator, Exception exception) => Write("ERROR", message, originator, exception);

        private static void Write(string level, string message, Originator originator, Exception exception)
        {
            Console.WriteLine($"{level} [{originator}] {message}" + (exception != null ? " " + exception : string.Empty));
        }
    }
}
