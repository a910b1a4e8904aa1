/*
 * Exercises the processing manager plug-in from the outside. Each test builds a TestHost, acts
 * through its manager or through the in-memory processing service, and asserts on the events,
 * groups and totals the manager reports. Status changes made with SetStatus reach the manager
 * through its attached client, and the assertions that follow expect them to be handled before
 * SetStatus returns, since nothing waits in between. Availability reports and client detachment
 * are awaited with a timeout instead. One test rewrites the plug-in assembly's configuration file
 * and writes the original text back in finally, because every later test reads that same file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using BraroTec.ProcessingService.Service.DataContracts;
using BraroTec.ProcessingService.Service.Proxy;
using BraroTec.ProcessingService.TaskDefinitions;
using BraroTec.ProcessingService.TaskDefinitions.DataStructures;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces.DataStructures;
using Rendario.Applications.Perseus.Plugin.Services;
using Stubs.Host;
using Xunit;
using ServiceState = BraroTec.ProcessingService.TaskDefinitions.Enums.TaskState;

namespace ProcessingManagerTests
{
    public class ProcessingManagerTests
    {
        [Fact]
        public void Connect_TakesAddressAndPortFromAppSettingsWhenTheHostHasNone()
        {
            // With no address in the host's settings, the assertions expect the manager to write
            // the address and port it read from the configuration file back into those settings.
            using var host = new TestHost(addressInSettings: false);

            Assert.True(host.Manager.IsAvailable);
            Assert.Equal("localhost", host.Settings.ServiceAddress);
            Assert.Equal(8733, host.Settings.ServicePort);
        }

        [Fact]
        public void Connect_WithANonNumericPortInAppSettings_SaysTheServiceIsUnavailable()
        {
            MapsServices.RegisterService<ILoggingService>(new ConsoleLoggingService());
            // The configuration file sits next to the plug-in assembly, named after it with
            // ".config" appended.
            string configFile = typeof(ProcessingManager).Assembly.Location + ".config";
            string config = File.ReadAllText(configFile);
            // Only the quoted text "8733" is replaced, so the port must appear in exactly that
            // form for the file to end up with a non-numeric port.
            File.WriteAllText(configFile, config.Replace("\"8733\"", "\"port\""));
            try
            {
                var projects = new ProjectService();
                var manager = new ProcessingManager(projects, new LayersManagerService(projects), new ProcessingServiceSettings(), new InfoService(projects));
                using var changed = new ManualResetEventSlim();
                // Set on any report, true or false, so the wait ends at the first one, which must
                // say unavailable.
                manager.AvailabilityChanged += (sender, e) => changed.Set();

                manager.Initialize();

                Assert.True(changed.Wait(TimeSpan.FromSeconds(10)));
                Assert.False(manager.IsAvailable);
            }
            finally
            {
                File.WriteAllText(configFile, config);
            }
        }

        [Fact]
        public void TryEnqueueTask_AddsTheTaskToTheGroupOfItsLayer()
        {
            using var host = new TestHost();
            var added = new List<ITaskGroupInfo>();
            host.Manager.TaskGroupAdded += (sender, e) => added.Add(e.Value);

            Assert.True(host.Manager.TryEnqueueTask(host.Roads, new VsTaskParameters(), out ITaskInfo task));

            ITaskGroupInfo group = Assert.Single(added);
            // A null identification gives the tag of the layer's default group.
            Assert.Equal(ProcessingManager.CreateTaskInfoTag(host.Roads, host.Info.GetProjectInfo(host.Roads), null), group.GroupTag);
            // The group must hold the very object handed out through the out parameter, not a
            // copy.
            Assert.Same(task, Assert.Single(group.Tasks));
            // TaskState here is the host's enum; the service's enum is aliased as ServiceState,
            // and that is what SetStatus takes.
            Assert.Equal(TaskState.Pending, task.State);
            Assert.Equal(1, host.Manager.TaskCount);
        }

        [Fact]
        public void StateChanges_AreFollowedByTheGroupAndTheTotals()
        {
            using var host = new TestHost();
            ITaskInfo first = host.Enqueue(host.Roads);
            ITaskInfo second = host.Enqueue(host.Roads);
            ITaskGroupInfo group = host.Manager.GetTaskGroupInfo(first);
            var forwarded = new List<int>();
            var changed = new List<TaskState>();
            var properties = new List<string>();
            host.Manager.TaskStateChanged += (sender, e) => forwarded.Add(e.TaskInfo.Id);
            host.Manager.TaskProcessingChanged += (sender, e) => changed.Add(e.Value.State);
            ((INotifyPropertyChanged)group).PropertyChanged += (sender, e) => properties.Add(e.PropertyName);

            host.Service.SetStatus(first.ID, ServiceState.Processing);
            host.Service.SetStatus(first.ID, ServiceState.Completed);
            // One of the two tasks has completed, so progress is 1 / 2 = 0.5.
            Assert.Equal(0.5, group.Progress);
            Assert.False(group.HasFailedTasks);
            // Failed also counts as processed: afterwards 2 of 2 tasks are processed, so progress
            // is 1.0 even though a task failed.
            host.Service.SetStatus(second.ID, ServiceState.Failed);

            // Each of the three SetStatus calls really changes a status, so three events arrive; a
            // call that repeats the current status raises none.
            Assert.Equal(new[] { first.ID, first.ID, second.ID }, forwarded);
            Assert.Equal(new[] { TaskState.Processing, TaskState.Completed, TaskState.Failed }, changed);
            Assert.Equal(2, group.AlreadyProcessedCount);
            Assert.Equal(1.0, group.Progress);
            Assert.True(group.HasFailedTasks);
            Assert.Contains(nameof(ITaskGroupInfo.HasFailedTasks), properties);
            Assert.Equal(2, host.Manager.AlreadyProcessedTaskCount);
            Assert.Equal(2, host.Manager.TaskCount);
        }

        [Fact]
        public void GetTaskGroupInfo_FindsTheGroupByLayerAndExactIdentificationOrByTask()
        {
            using var host = new TestHost();
            ITaskInfo task = host.Enqueue(host.Roads, identification: "hillshade");

            ITaskGroupInfo group = host.Manager.GetTaskGroupInfo(host.Roads, "hillshade");

            Assert.Equal("hillshade", group.Identification);
            Assert.Same(group, host.Manager.GetTaskGroupInfo(task));
            // Matching is on the identification too: the layer's only group here has "hillshade",
            // so asking for the group with no identification finds nothing.
            Assert.Null(host.Manager.GetTaskGroupInfo(host.Roads));
            // Identification matching is case-sensitive, so "Hillshade" finds no group.
            Assert.Null(host.Manager.GetTaskGroupInfo(host.Roads, "Hillshade"));
        }

        [Fact]
        public void Abort_TakesATaskOrAWholeGroupOut()
        {
            using var host = new TestHost();
            ITaskInfo aborted = host.Enqueue(host.Roads);
            host.Enqueue(host.Roads);
            host.Enqueue(host.Rivers);
            ITaskGroupInfo roads = host.Manager.GetTaskGroupInfo(host.Roads);
            ITaskGroupInfo rivers = host.Manager.GetTaskGroupInfo(host.Rivers);

            Assert.True(host.Manager.AbortTask(aborted));
            // The service keeps the aborted task with status Removed, and GetTaskInfo still
            // returns a copy of it.
            Assert.Equal(ServiceState.Removed, host.Service.GetTaskInfo(aborted.ID).Status);
            Assert.DoesNotContain(aborted.ID, roads.Tasks.Select(task => task.ID));
            Assert.Equal(1, roads.TaskCount);
            // Three tasks were enqueued and one was aborted, leaving 2.
            Assert.Equal(2, host.Manager.TaskCount);

            Assert.True(host.Manager.AbortTaskGroup(rivers));
            Assert.Equal(0, rivers.TaskCount);
            // The rivers group held one task; aborting the group leaves only the second roads
            // task, so the total is 1.
            Assert.Equal(1, host.Manager.TaskCount);
        }

        [Fact]
        public void UpdateTasksInGroup_ChangesTheServiceValuesAndAnswersPerTask()
        {
            using var host = new TestHost();
            ITaskInfo waiting = host.Enqueue(host.Roads, new VsTaskParameters { ["Zoom"] = 10 });
            ITaskInfo taken = host.Enqueue(host.Roads, new VsTaskParameters { ["Zoom"] = 10 });
            // Once Processing, the task counts as taken; the service updates only Pending or
            // Available tasks.
            host.Service.SetStatus(taken.ID, ServiceState.Processing);

            Dictionary<int, bool> answers = host.Manager.UpdateTasksInGroup(host.Manager.GetTaskGroupInfo(waiting), new List<string> { "Zoom" }, new Dictionary<string, object> { ["Zoom"] = 12 });

            // The answer has one entry per task in the group: true where the service changed the
            // values, false where it kept them.
            Assert.Equal(new Dictionary<int, bool> { [waiting.ID] = true, [taken.ID] = false }, answers);
            Assert.Equal(12, host.Service.GetTaskInfo(waiting.ID).TaskParameters["Zoom"]);
            // The taken task keeps its old value of 10.
            Assert.Equal(10, host.Service.GetTaskInfo(taken.ID).TaskParameters["Zoom"]);
        }

        [Fact]
        public void TryParseTag_GivesBackTheGuidsOfACreatedTag()
        {
            using var host = new TestHost();
            // A tag that carries an identification must still give back the project and layer
            // guids.
            string tag = ProcessingManager.CreateTaskInfoTag(host.Roads, host.Info.GetProjectInfo(host.Roads), "hillshade");

            Assert.True(host.Manager.TryParseTag(tag, out Guid projectGuid, out Guid layerGuid));
            Assert.Equal(host.Projects.Project.Guid, projectGuid);
            Assert.Equal(host.Roads.Guid, layerGuid);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("PROJECT=North{not-a-guid}:LAYER=Roads{6465088d-2b4c-493d-bbfb-27a50c8e662b}")]
        public void TryParseTag_RefusesATagWithoutValidGuids(string tag)
        {
            using var host = new TestHost();

            Assert.False(host.Manager.TryParseTag(tag, out Guid projectGuid, out Guid layerGuid));
            Assert.Equal(Guid.Empty, projectGuid);
            Assert.Equal(Guid.Empty, layerGuid);
        }

        [Fact]
        public void ServiceOfflineAndOnline_ReleasesAndReloadsTheGroups()
        {
            using var host = new TestHost();
            ITaskInfo task = host.Enqueue(host.Roads);
            var availability = new List<bool>();
            var loading = new List<bool>();
            var loaded = new List<IList<TaskInfo>>();
            host.Manager.AvailabilityChanged += (sender, e) => availability.Add(e.Value);
            host.Manager.LoadingStatusChanged += (sender, isLoading) => loading.Add(isLoading);
            host.Manager.TasksLoaded += (sender, tasks) => loaded.Add(tasks);

            // Stop tells the attached clients that availability changed; the manager must then
            // drop its groups, while the service keeps its stored tasks.
            host.Service.Stop();
            Assert.False(host.Manager.IsAvailable);
            Assert.Empty(host.Manager.TaskGroups);
            Assert.Equal(0, host.Manager.TaskCount);

            host.Service.Start();
            // Exactly one report per change: false on Stop, true on Start.
            Assert.Equal(new[] { false, true }, availability);
            Assert.Equal(new[] { true, false }, loading);
            // The reload after Start must bring back the one task that the service kept while
            // stopped.
            Assert.Equal(task.ID, Assert.Single(Assert.Single(loaded)).Id);
            Assert.Equal(1, Assert.Single(host.Manager.TaskGroups).TaskCount);

            // A second load while connected raises TasksLoaded again, but the total stays at 1, so
            // reloading must not duplicate tasks.
            host.Manager.LoadDataIfConnected(CancellationToken.None);
            Assert.Equal(2, loaded.Count);
            Assert.Equal(1, host.Manager.TaskCount);
        }

        [Fact]
        public void LayerRemoved_DropsItsGroupsForGood()
        {
            using var host = new TestHost();
            ITaskInfo task = host.Enqueue(host.Roads);
            ITaskGroupInfo group = host.Manager.GetTaskGroupInfo(task);
            var removed = new List<ITaskGroupInfo>();
            host.Manager.TaskGroupRemoved += (sender, e) => removed.Add(e.Value);

            // RemoveLayer takes the layer out of the project and then raises LayerRemoved.
            host.Layers.RemoveLayer(host.Roads);
            Assert.Same(group, Assert.Single(removed));
            Assert.Equal(0, host.Manager.TaskCount);

            // A later state change for a task of the removed layer must not bring its group back.
            host.Service.SetStatus(task.ID, ServiceState.Completed);
            Assert.Empty(host.Manager.TaskGroups);
        }

        [Fact]
        public void UseProcessingServiceChanged_FiresOnlyOnAChange()
        {
            using var host = new TestHost();
            var changes = new List<bool>();
            host.Manager.UseProcessingServiceChanged += (sender, value) => changes.Add(value);

            host.Manager.UseProcessingService = true;
            // Setting the value already held raises no event.
            host.Manager.UseProcessingService = true;
            host.Manager.UseProcessingService = false;

            Assert.Equal(new[] { true, false }, changes);
        }

        [Fact]
        public void Dispose_UnregistersTheClient()
        {
            // Not wrapped in using, since the test disposes the manager itself.
            var host = new TestHost();
            // The manager must have attached exactly one client to the service.
            Assert.Equal(1, host.Service.ClientCount);

            host.Manager.Dispose();

            // Polled with a timeout, so the detachment may happen after Dispose returns.
            Assert.True(SpinWait.SpinUntil(() => host.Service.ClientCount == 0, TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void Dependencies_ChainTheTasksOfEachGroupButNotLiveTrackerTasks()
        {
            using var host = new TestHost();
            // Reads the parent ids from the service's stored copy of the task, not from the
            // manager.
            int[] Parents(ITaskInfo task) => host.Service.GetTaskInfo(task.ID).ParentIds;

            ITaskInfo first = host.Enqueue(host.Roads);
            ITaskInfo second = host.Enqueue(host.Roads);
            // A live-tracker task gets no parent and is skipped in the chain, so the next task
            // depends on second.
            ITaskInfo tracker = host.Enqueue(host.Roads, new LiveTrackerTaskParameters());
            ITaskInfo third = host.Enqueue(host.Roads);
            // A different identification starts a separate group with its own chain, which begins
            // without a parent.
            ITaskInfo otherFirst = host.Enqueue(host.Roads, identification: "hillshade");
            ITaskInfo otherSecond = host.Enqueue(host.Roads, identification: "hillshade");

            Assert.Empty(Parents(first));
            Assert.Equal(new[] { first.ID }, Parents(second));
            Assert.Empty(Parents(tracker));
            Assert.Equal(new[] { second.ID }, Parents(third));
            Assert.Empty(Parents(otherFirst));
            Assert.Equal(new[] { otherFirst.ID }, Parents(otherSecond));
            Assert.NotSame(host.Manager.GetTaskGroupInfo(first), host.Manager.GetTaskGroupInfo(otherFirst));
        }

        [Fact]
        public void TryEnqueueTask_ThrowsOnBadArgumentsAndReturnsFalseWhenItCannotEnqueue()
        {
            using var host = new TestHost();
            var parameters = new VsTaskParameters();

            // Assert.Throws demands the exact exception type, so a subclass thrown here would fail
            // the test.
            Assert.Throws<ArgumentNullException>(() => host.Manager.TryEnqueueTask(null, parameters, out _));
            Assert.Throws<ArgumentNullException>(() => host.Manager.TryEnqueueTask(host.Roads, null, out _));
            // A parameters object that is not TaskParameters must give exactly ArgumentException.
            Assert.Throws<ArgumentException>(() => host.Manager.TryEnqueueTask(host.Roads, "zoom 12", out _));

            var unknownLayer = new TileLayerInfo { Guid = Guid.NewGuid(), DisplayName = "Unknown" };
            // For a layer outside the project, InfoService gives no project info; the manager must
            // answer false with a null task instead of throwing.
            Assert.False(host.Manager.TryEnqueueTask(unknownLayer, parameters, out ITaskInfo unknownLayerTask));
            Assert.Null(unknownLayerTask);

            // With the service stopped, enqueueing must also answer false and give a null task.
            host.Service.Stop();
            Assert.False(host.Manager.TryEnqueueTask(host.Roads, parameters, out ITaskInfo offlineTask));
            Assert.Null(offlineTask);

            host.Projects.Project = null;
            // With no current project, the test expects exactly System.Exception, not one of its
            // subclasses.
            Assert.Throws<Exception>(() => host.Manager.TryEnqueueTask(host.Roads, parameters, out _));
        }

        [Fact]
        public void TasksOfAnotherApplication_AreIgnored()
        {
            using var host = new TestHost();
            // A second client with the same address and port shares the same in-memory service but
            // enqueues under the application id "Other".
            using var otherApplication = new ProcessingServiceClient(null, host.Settings.ServiceAddress, host.Settings.ServicePort);
            string tag = ProcessingManager.CreateTaskInfoTag(host.Roads, host.Info.GetProjectInfo(host.Roads), null);
            // The tag is the one the manager would use for the roads group, so only the
            // application id tells the two applications' tasks apart.
            int taskId = otherApplication.TryEnqueueTask(new TaskCreationContract { Parameters = new VsTaskParameters() }, new GroupCreationContract { Tag = tag }, "Other");

            // The state change reaches every attached client, the manager's too, and the manager
            // must ignore a task of another application.
            host.Service.SetStatus(taskId, ServiceState.Processing);

            Assert.Empty(host.Manager.TaskGroups);
            Assert.Equal(0, host.Manager.TaskCount);
        }
    }
}
