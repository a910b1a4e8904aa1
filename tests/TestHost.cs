/*
 * Sets up a test fixture that connects a ProcessingManager to an in-memory processing service. The
 * constructor registers console logging and builds a project with two tile layers, which the layer
 * and info services share through one ProjectService. It then starts the service, initializes the
 * manager and blocks until the manager reports that it is available. Enqueue wraps TryEnqueueTask
 * in an assertion, and Dispose releases the manager.
 */
using System;
using System.Threading;
using BraroTec.ProcessingService.TaskDefinitions;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Interfaces.DataStructures;
using Rendario.Applications.Perseus.Plugin.Services;
using Stubs.Host;
using Stubs.ProcessingService;
using Xunit;

namespace ProcessingManagerTests
{
    /// <summary>
    /// Joins ProcessingManager as the host does, to a running in-memory processing service of
    /// its own port, and waits until the manager says it is available.
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        private static int lastPort = 20000;

        public readonly TileLayerInfo Roads = new TileLayerInfo { Guid = Guid.NewGuid(), DisplayName = "Roads" };
        public readonly TileLayerInfo Rivers = new TileLayerInfo { Guid = Guid.NewGuid(), DisplayName = "Rivers" };
        public readonly ProjectService Projects = new ProjectService();
        public readonly LayersManagerService Layers;
        public readonly InfoService Info;
        public readonly ProcessingServiceSettings Settings = new ProcessingServiceSettings();
        public readonly InMemoryProcessingService Service;
        public readonly ProcessingManager Manager;

        /// <param name="addressInSettings">false leaves the settings empty, so the address and port
        /// come from ProcessingManager.dll.config.</param>
        public TestHost(bool addressInSettings = true)
        {
            MapsServices.RegisterService<ILoggingService>(new ConsoleLoggingService());
            Projects.Project = new Project { DisplayName = "North", Layers = { Roads, Rivers } };
            Layers = new LayersManagerService(Projects);
            Info = new InfoService(Projects);
            if (addressInSettings)
            {
                Settings.ServiceAddress = "localhost";
                // Interlocked.Increment gives each instance its own port, even when tests build
                // hosts in parallel: the first host gets 20001 and the next 20002.
                Settings.ServicePort = Interlocked.Increment(ref lastPort);
            }

            // With empty settings the service listens on localhost:8733 instead, so every host
            // built this way uses that same port.
            Service = addressInSettings ? InMemoryProcessingService.At(Settings.ServiceAddress, Settings.ServicePort) : InMemoryProcessingService.At("localhost", 8733);
            Service.Start();

            Manager = new ProcessingManager(Projects, Layers, Settings, Info);
            using var available = new ManualResetEventSlim();
            // The handler is subscribed before Initialize so that a true raised during
            // initialization is not missed; false values are ignored.
            Manager.AvailabilityChanged += (sender, e) => { if (e.Value) available.Set(); };
            Manager.Initialize();
            // The constructor fails if availability is not reported within ten seconds.
            Assert.True(available.Wait(TimeSpan.FromSeconds(10)), "AvailabilityChanged did not say true.");
        }

        public ITaskInfo Enqueue(TileLayerInfo layer, TaskParameters parameters = null, string identification = null)
        {
            // A null parameters argument becomes a new VsTaskParameters, and the assertion fails
            // the test if the manager refuses the task.
            Assert.True(Manager.TryEnqueueTask(layer, parameters ?? new VsTaskParameters(), out ITaskInfo task, processingIdentification: identification));
            return task;
        }

        public void Dispose() => Manager.Dispose();
    }
}
