// Does the host application's part: builds its services with a project of two tile layers, starts
// the in-memory processing service, loads the processing manager, and shows its task groups.
using System;
using System.Threading;
using BraroTec.ProcessingService.TaskDefinitions;
using BraroTec.ProcessingService.TaskDefinitions.Enums;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Interfaces.DataStructures;
using Rendario.Applications.Perseus.Plugin.Services;
using Stubs.Host;
using Stubs.ProcessingService;

// Registered first; the service locator's GetService gives null for a type with no registration.
MapsServices.RegisterService<ILoggingService>(new ConsoleLoggingService());

var roads = new TileLayerInfo { Guid = Guid.NewGuid(), DisplayName = "Roads" };
var rivers = new TileLayerInfo { Guid = Guid.NewGuid(), DisplayName = "Rivers" };
// Both layers belong to the project, so InfoService finds project info for each; a layer the
// project does not hold gets null.
var projectService = new ProjectService { Project = new Project { DisplayName = "North", Layers = { roads, rivers } } };
var settings = new ProcessingServiceSettings { ServiceAddress = "localhost", ServicePort = 8733 };

// At keys instances by "localhost:8733", so every client built from the same settings attaches to
// this instance.
var processingService = InMemoryProcessingService.At(settings.ServiceAddress, settings.ServicePort);
// Started before Initialize: a stopped service throws on task calls, and Start tells attached
// clients that availability changed.
processingService.Start();

using var manager = new ProcessingManager(projectService, new LayersManagerService(projectService), settings, new InfoService(projectService));
using var available = new ManualResetEventSlim();
// Subscribed before Initialize so an early report is not missed; only a true value releases the
// wait.
manager.AvailabilityChanged += (sender, e) => { if (e.Value) available.Set(); };
manager.Initialize();
if (!available.Wait(TimeSpan.FromSeconds(10)))
{
    Console.WriteLine("The processing service is not available.");
    return 1;
}

manager.TryEnqueueTask(roads, new VsTaskParameters(), out ITaskInfo roadsTask);
manager.TryEnqueueTask(rivers, new VsTaskParameters(), out ITaskInfo _);
// Marks the roads task as a processing machine would, so the totals read "Processed 1 of 2
// task(s)".
processingService.SetStatus(roadsTask.ID, TaskState.Completed);

foreach (ITaskGroupInfo group in manager.TaskGroups)
{
    Console.WriteLine($"{group.GroupTag}: {group.TaskCount} task(s), progress {group.Progress:P0}");
}

Console.WriteLine($"Processed {manager.AlreadyProcessedTaskCount} of {manager.TaskCount} task(s)");
return 0;
