/*
 * Tests of ServiceManager, run against a single StatefulServiceContext and a cluster reached
 * through FabricClient. Each test drives the manager through its public methods and then checks
 * three things: what the manager lists back, the UpdateService calls recorded on ActorProxy.Calls,
 * and for listening services the cluster's service description. Service IDs and host names differ
 * from test to test because the recorded actor calls and the cluster services are looked up by
 * those names, and queries such as Single would fail if two tests shared one. Helpers at the end
 * build descriptors and configurations and read stored values back.
 */
namespace SolviLix.Platform.SF.ServiceManager.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Fabric;
    using System.Fabric.Description;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.ServiceFabric.Actors.Client;
    using Microsoft.ServiceFabric.Data;
    using Microsoft.ServiceFabric.Data.Collections;
    using Microsoft.ServiceFabric.Services.Remoting.Client;
    using SolviLix.Platform.Base.Types;
    using SolviLix.Platform.Base.Types.Exceptions;
    using SolviLix.Platform.Common;
    using SolviLix.Platform.Common.Configuration;
    using SolviLix.Platform.Common.Services;
    using SolviLix.Platform.SF.ActorsBase.Services;
    using Xunit;

    public class ServiceManagerTests
    {
        /// <summary>
        /// Every listening-service URI from Host sits under this application name, which is the
        /// condition the refusal test breaks on purpose.
        /// </summary>
        private const string App = "fabric:/SolviLix.Platform";

        /// <summary>
        /// Used both to build the manager's context and, in the Main test, as the address the
        /// remoting proxy calls.
        /// </summary>
        private static readonly Uri ServiceName = new Uri(App + "/SolviLix.Platform.SF.ServiceManager");

        private static readonly CancellationToken None = CancellationToken.None;

        /// <summary>
        /// xUnit creates a new instance of the class for each test, so every test starts with its
        /// own manager. The static ActorProxy.Calls and the cluster are not reset between tests.
        /// </summary>
        private readonly ServiceManager manager = new ServiceManager(new StatefulServiceContext(App, ServiceName));

        [Fact]
        public async Task Main_RegistersTheType_OpensTheReplicaThatCallersReach()
        {
            // The console is captured so the test can wait for the line Main writes once the
            // replica is open.
            StringWriter console = new StringWriter();
            Console.SetOut(console);
            // A background thread lets the test process end even though Main does not return.
            // Invoke with null arguments needs an entry point with no parameters.
            new Thread(() => typeof(ServiceManager).Assembly.EntryPoint.Invoke(null, null)) { IsBackground = true }.Start();

            // Main writes the event once the replica is open.
            Assert.True(SpinWait.SpinUntil(() => { lock (Console.Out) { return console.ToString().Contains("ServiceTypeRegistered: "); } }, 10000));
            // A call made through the proxy, rather than on the manager field, shows that the
            // replica opened by Main is the one callers reach.
            IBusinessServiceManager proxy = ServiceProxy.Create<IBusinessServiceManager>(ServiceName);
            Assert.Equal("main/1", (await proxy.CreateOrUpdateBusServiceAsync(Bus("main/1"))).Data);
            Assert.Equal("main/1", Assert.Single(await proxy.GetServiceListAsync(None)).Service.ServiceID);
        }

        [Fact]
        public async Task UpdateConfiguration_RegistersServices_FlagsOrDropsUnlisted_KeepsPreviousAndReportedStatus()
        {
            // Registers two bus services and two listening services in one configuration update.
            // The version it creates is the reference point for the checks that follow.
            await this.manager.UpdateConfiguration(Config(new[] { Bus("cfg/a"), Bus("cfg/b") }, Host("cfg-a"), Host("cfg-b")), None);
            string version = await this.manager.GetApplicationVersion();

            List<ServiceInfo> bus = await this.manager.GetServiceListAsync(None);
            Assert.Equal(new[] { "cfg/a", "cfg/b" }, bus.Select(s => s.Service.ServiceID).OrderBy(id => id));
            // Services that arrive through configuration are listed as Disabled until a status
            // report arrives.
            Assert.All(bus, s => Assert.Equal(ServiceStatus.Disabled, s.ReportedStatus.Status));
            // Each bus service's actor receives its descriptor together with the application
            // version current at the time of the update.
            Assert.All(bus, s => Assert.Contains(ActorUpdates(s.Service.ServiceID), u => u.CurrentAppVersion == version && u.Descriptor.ServiceID == s.Service.ServiceID));
            Assert.Equal(2, (await this.manager.GetHostServicesListAsync(None)).Count);
            // Enabled is reported for cfg/a only, so that after the second update its kept status
            // can be told apart from the Disabled default.
            await this.manager.ReportServiceCurrentStatus("cfg/a", new ServiceOperationalStatus { Status = ServiceStatus.Enabled });

            // The second configuration leaves out cfg/b and cfg-b, which exercises the handling of
            // services that are no longer listed.
            await this.manager.UpdateConfiguration(Config(new[] { Bus("cfg/a") }, Host("cfg-a")), None);

            // An unlisted bus service stays in the list, but it is flagged for removal with its
            // job stopped, and its actor is told.
            ServiceInfo left = await this.Listed("cfg/b");
            Assert.True(left.Service.RemovalRequested && left.Service.Job.StopRequested);
            Assert.True(ActorUpdates("cfg/b").Last().Descriptor.RemovalRequested);
            Assert.False((await this.Listed("cfg/a")).Service.RemovalRequested);
            Assert.Equal(ServiceStatus.Enabled, (await this.Listed("cfg/a")).ReportedStatus.Status);
            // An unlisted listening service, unlike a bus service, is dropped from the list
            // entirely.
            Assert.Equal(Host("cfg-a").ServiceUri, Assert.Single(await this.manager.GetHostServicesListAsync(None)).Service.ServiceUri);
            // The first update's version and data are saved under these keys once the second
            // update replaces them.
            Assert.Equal(version, await this.Setting("AppPrevVersionKey"));
            Assert.Equal(version, (await this.Setting("AppPrevDataKey")).Deserialize<ApplicationCommonData>().Version);
        }

        [Fact]
        public async Task ApplicationData_IsNullBeforeConfiguration_StoredAfter()
        {
            // Before any configuration has been stored, both the data and the version come back
            // null.
            Assert.Null(await this.manager.GetApplicationCommonData());
            Assert.Null(await this.manager.GetApplicationVersion());

            await this.manager.UpdateConfiguration(new ApplicationConfiguration { CustomFiles = new List<string> { "custom.js" } }, None);

            ApplicationCommonData data = await this.manager.GetApplicationCommonData();
            Assert.Equal(await this.manager.GetApplicationVersion(), data.Version);
            Assert.Equal(new[] { "custom.js" }, data.CustomFiles);
        }

        [Fact]
        public async Task ListeningServiceOutsideTheApplication_IsRefused()
        {
            // The URI names a different application, so it lies outside App.
            HostServiceDescriptor outside = new HostServiceDescriptor { ServiceUri = "fabric:/Other/host", InstanceCount = 1 };

            await Assert.ThrowsAsync<SolviLixGeneralException>(() => this.manager.CreateOrUpdateHostServiceRegistrationAsync(outside));
            // The refusal happens even through UpdateConfiguration. The empty list at the end
            // shows that the failed update registered nothing.
            await Assert.ThrowsAsync<SolviLixGeneralException>(() => this.manager.UpdateConfiguration(Config(null, outside), None));
            Assert.Empty(await this.manager.GetHostServicesListAsync(None));
        }

        [Fact]
        public async Task CreateOrUpdateBusService_StoresItStopped_UpdateKeepsTheReportedStatus()
        {
            ServiceOperationResult<string> created = await this.manager.CreateOrUpdateBusServiceAsync(Bus("bus/create"));

            Assert.True(created.Succeeded);
            Assert.Equal("bus/create", created.Data);
            ServiceInfo stored = await this.Listed("bus/create");
            // A new bus service is stored Disabled with its job stopped, even though the
            // descriptor from Bus has StopRequested false.
            Assert.Equal(ServiceStatus.Disabled, stored.ReportedStatus.Status);
            Assert.True(stored.Service.Job.StopRequested);
            // Creation sends exactly one update to the service's actor.
            Assert.Single(ActorUpdates("bus/create"));

            await this.manager.ReportServiceCurrentStatus("bus/create", new ServiceOperationalStatus { Status = ServiceStatus.Enabled, Message = "running" });
            Assert.Equal("running", (await this.Listed("bus/create")).ReportedStatus.Message);

            // Registering the same ID again keeps the reported Enabled status. It also stores
            // StopRequested as the descriptor gives it (false), so the forced stop applies only on
            // first creation.
            await this.manager.CreateOrUpdateBusServiceAsync(Bus("bus/create"));
            stored = await this.Listed("bus/create");
            Assert.Equal(ServiceStatus.Enabled, stored.ReportedStatus.Status);
            Assert.False(stored.Service.Job.StopRequested);
        }

        [Fact]
        public async Task ActorProxy_GoesToTheActorServiceTheServiceIdNames()
        {
            await this.manager.CreateOrUpdateBusServiceAsync(Bus("workers/pointer"));
            await this.manager.CreateOrUpdateBusServiceAsync(Bus("pointer"));

            // The actor service is the part of the ID before the first '/': "workers/pointer"
            // gives "workers", within App. Single needs this ID to be unique among all recorded
            // calls.
            Assert.Equal(("workers", App), ActorProxy.Calls.Where(c => c.ActorId == "workers/pointer").Select(c => (c.ServiceName, c.ApplicationName)).Single());
            // An ID with no '/' gives a null service name, meaning the application's default actor
            // service.
            Assert.Null(ActorProxy.Calls.Single(c => c.ActorId == "pointer").ServiceName);
        }

        [Fact]
        public async Task UpdateService_StoresTheDescriptor_OtherJobsGoOn()
        {
            await this.manager.CreateOrUpdateBusServiceAsync(Bus("bus/update"));
            ServiceDescriptor renamed = Bus("bus/update");
            renamed.ServiceName = "renamed";

            // UpdateServiceAsync replaces the stored descriptor; here only ServiceName changes.
            Assert.True((await this.manager.UpdateServiceAsync(renamed)).Succeeded);

            Assert.Equal("renamed", (await this.manager.GetBusServiceDescriptorAsync("bus/update")).Descriptor.ServiceName);
            // Start still succeeds on the updated descriptor, so the update leaves the job
            // runnable.
            Assert.True((await this.manager.StartBusServiceAsync("bus/update")).Succeeded);
        }

        [Fact]
        public async Task StartBusService_CancelsStop_RefusesUnknownRemovedAndUnscheduled()
        {
            await this.manager.CreateOrUpdateBusServiceAsync(Bus("bus/start"));
            // A null interval, with no cron string set, leaves this service without a schedule.
            await this.manager.CreateOrUpdateBusServiceAsync(Bus("bus/unscheduled", null));
            ServiceDescriptor removed = Bus("bus/removed");
            removed.RemovalRequested = true;
            // This service is stored with RemovalRequested set, and its start is refused just like
            // an unknown ID.
            await this.manager.UpdateServiceAsync(removed);

            // Starting clears StopRequested both in storage and in the descriptor sent to the
            // actor.
            Assert.True((await this.manager.StartBusServiceAsync("bus/start")).Succeeded);

            Assert.False((await this.Listed("bus/start")).Service.Job.StopRequested);
            Assert.False(ActorUpdates("bus/start").Last().Descriptor.Job.StopRequested);
            Assert.Equal("Can't start service. Not found.", FailureMessage(await this.manager.StartBusServiceAsync("bus/unknown")));
            Assert.Equal("Can't start service. Not found.", FailureMessage(await this.manager.StartBusServiceAsync("bus/removed")));
            // Start is refused when the job has neither an interval nor a cron string.
            Assert.Equal("Can't start service. Not scheduled.", FailureMessage(await this.manager.StartBusServiceAsync("bus/unscheduled")));
        }

        [Fact]
        public async Task StopBusService_RequestsStop_RefusesUnknown()
        {
            await this.manager.CreateOrUpdateBusServiceAsync(Bus("bus/stop"));
            // The service is started first, so the stop request below has a visible effect.
            await this.manager.StartBusServiceAsync("bus/stop");

            Assert.True((await this.manager.StopBusServiceAsync("bus/stop")).Succeeded);

            Assert.True((await this.Listed("bus/stop")).Service.Job.StopRequested);
            Assert.True(ActorUpdates("bus/stop").Last().Descriptor.Job.StopRequested);
            Assert.Equal("Can't stop service. Not found.", FailureMessage(await this.manager.StopBusServiceAsync("bus/unknown")));
        }

        [Fact]
        public async Task DeleteService_RemovesIt_AndTellsTheActor_ALaterReportIsDropped()
        {
            await this.manager.CreateOrUpdateBusServiceAsync(Bus("bus/delete"));

            Assert.True((await this.manager.DeleteServiceAsync("bus/delete")).Succeeded);
            // A report for a deleted ID must not bring the entry back; the null below checks that
            // it did not.
            await this.manager.ReportServiceCurrentStatus("bus/delete", new ServiceOperationalStatus { Status = ServiceStatus.Disabled });

            Assert.Null(await this.Listed("bus/delete"));
            // The actor's last update carries RemovalRequested, so the actor learns of the
            // deletion.
            Assert.True(ActorUpdates("bus/delete").Last().Descriptor.RemovalRequested);
        }

        [Fact]
        public async Task BusServiceDescriptor_CarriesTheApplicationVersion()
        {
            await this.manager.UpdateConfiguration(Config(new[] { Bus("bus/read") }), None);

            ServiceDescriptorInfo info = await this.manager.GetBusServiceDescriptorAsync("bus/read");

            Assert.Equal("bus/read", info.Descriptor.ServiceID);
            Assert.Equal(await this.manager.GetApplicationVersion(), info.CurrentAppVersion);
            Assert.Equal("bus/read", Assert.Single(await this.manager.GetServiceListAsync(None)).Service.ServiceID);
        }

        [Fact]
        public async Task HostServiceRegistration_IsStoredDisabled_RunningInstancesAreCreatedAgain()
        {
            // Registration alone creates nothing in the cluster; the entry is listed Disabled.
            await this.manager.CreateOrUpdateHostServiceRegistrationAsync(Host("host-register", 1));
            Assert.Equal(ServiceStatus.Disabled, (await this.ListedHost("host-register")).ReportedStatus.Status);
            await this.manager.CreateHostServiceInstancesAsync(Host("host-register").ServiceUri);

            // Once instances are running, registering the host again applies the new instance
            // count (3) to the cluster service and leaves the status Enabled.
            await this.manager.CreateOrUpdateHostServiceRegistrationAsync(Host("host-register", 3));

            Assert.Equal(3, (await ClusterService("host-register")).InstanceCount);
            Assert.Equal(ServiceStatus.Enabled, (await this.ListedHost("host-register")).ReportedStatus.Status);
        }

        [Fact]
        public async Task CreateHostServiceInstances_CreatesTheClusterService_RefusesUnregistered()
        {
            await this.manager.CreateOrUpdateHostServiceRegistrationAsync(Host("host-create", 2));

            await this.manager.CreateHostServiceInstancesAsync(Host("host-create").ServiceUri);

            StatelessServiceDescription created = await ClusterService("host-create");
            // Listening services are created from this service type, with the registered instance
            // count.
            Assert.Equal("SolviLix.Platform.SF.NodeHostServiceType", created.ServiceTypeName);
            Assert.Equal(2, created.InstanceCount);
            ServiceOperationalStatus status = (await this.ListedHost("host-create")).ReportedStatus;
            Assert.Equal(ServiceStatus.Enabled, status.Status);
            Assert.Equal("Enabled by service manager", status.Message);
            Assert.Equal(ExecutionResult.Success, status.LastResult);
            // Creating instances needs a registration first; an unregistered URI fails with a
            // not-found exception.
            await Assert.ThrowsAsync<SolviLixServiceNotFoundException>(() => this.manager.CreateHostServiceInstancesAsync(Host("host-unregistered").ServiceUri));
        }

        [Fact]
        public async Task DeleteHostServiceInstances_RemovesTheClusterService_AndDisables()
        {
            await this.manager.CreateOrUpdateHostServiceRegistrationAsync(Host("host-delete"));
            await this.manager.CreateHostServiceInstancesAsync(Host("host-delete").ServiceUri);

            // Deletion returns true when a cluster service was removed.
            Assert.True(await this.manager.DeleteHostServiceInstancesAsync(Host("host-delete").ServiceUri));

            // The cluster lookup now throws, and the registration stays listed as Disabled.
            await Assert.ThrowsAsync<KeyNotFoundException>(() => ClusterService("host-delete"));
            Assert.Equal(ServiceStatus.Disabled, (await this.ListedHost("host-delete")).ReportedStatus.Status);
            // A second deletion finds nothing to remove and returns false.
            Assert.False(await this.manager.DeleteHostServiceInstancesAsync(Host("host-delete").ServiceUri));
        }

        [Fact]
        public async Task DeleteHostServiceRegistration_RemovesIt()
        {
            await this.manager.CreateOrUpdateHostServiceRegistrationAsync(Host("host-unregister"));

            await this.manager.DeleteHostServiceRegistrationAsync(Host("host-unregister").ServiceUri);

            Assert.Null(await this.ListedHost("host-unregister"));
        }

        [Fact]
        public async Task HostServiceDescriptor_CarriesTheApplicationVersion()
        {
            // Config with null scheduled services registers only the listening service.
            await this.manager.UpdateConfiguration(Config(null, Host("host-read", 4)), None);

            HostServiceDescriptorInfo info = await this.manager.GetHostServiceDescriptorAsync(Host("host-read").ServiceUri);

            Assert.Equal(4, info.Descriptor.InstanceCount);
            Assert.Equal(await this.manager.GetApplicationVersion(), info.CurrentAppVersion);
        }

        [Fact]
        public async Task ReportHostServiceCurrentStatus_IsListed_UnregisteredIsDropped()
        {
            await this.manager.CreateOrUpdateHostServiceRegistrationAsync(Host("host-report"));

            await this.manager.ReportHostServiceCurrentStatus(Host("host-report").ServiceUri, new ServiceOperationalStatus { Status = ServiceStatus.Enabled, Message = "listening" });

            Assert.Equal("listening", (await this.ListedHost("host-report")).ReportedStatus.Message);
            // A status report for a URI that was never registered is dropped and does not create
            // an entry.
            await this.manager.ReportHostServiceCurrentStatus(Host("host-unregistered").ServiceUri, new ServiceOperationalStatus());
            Assert.Null(await this.ListedHost("host-unregistered"));
        }

        [Fact]
        public void Clone_IsDeep()
        {
            ServiceInfo original = new ServiceInfo { Service = Bus("clone"), ReportedStatus = new ServiceOperationalStatus { Message = "kept" } };

            // Each nested object of the copy is changed, and the original is then checked for each
            // change.
            ServiceInfo copy = original.Clone();
            copy.Service.Job.StopRequested = true;
            copy.Service.Job.JobSchedule.IntervalSeconds = 5;
            copy.ReportedStatus.Message = "changed";

            Assert.False(original.Service.Job.StopRequested);
            // 60 is the default interval that Bus sets.
            Assert.Equal(60, original.Service.Job.JobSchedule.IntervalSeconds);
            Assert.Equal("kept", original.ReportedStatus.Message);
        }

        /// <summary>
        /// ServiceName copies the ID. The default 60-second interval makes the service scheduled,
        /// and null leaves it unscheduled.
        /// </summary>
        private static ServiceDescriptor Bus(string id, int? intervalSeconds = 60) =>
            new ServiceDescriptor { ServiceID = id, ServiceName = id, Job = new JobDescriptor { JobSchedule = new JobSchedule { IntervalSeconds = intervalSeconds } } };

        /// <summary>
        /// The URI is built under App, so it is accepted as part of the application.
        /// </summary>
        private static HostServiceDescriptor Host(string name, int instanceCount = 1) =>
            new HostServiceDescriptor { ServiceUri = $"{App}/{name}", InstanceCount = instanceCount };

        /// <summary>
        /// A null scheduled array gives a null list. An empty params array gives an empty list of
        /// listening services.
        /// </summary>
        private static ApplicationConfiguration Config(ServiceDescriptor[] scheduled, params HostServiceDescriptor[] listening) =>
            new ApplicationConfiguration { ScheduledServices = scheduled?.ToList(), ListeningServices = listening.ToList() };

        /// <summary>
        /// Keeps only UpdateService calls for one actor ID, in the order they were recorded, so
        /// Last is the most recent update.
        /// </summary>
        private static List<ServiceDescriptorInfo> ActorUpdates(string serviceID) =>
            ActorProxy.Calls.Where(c => c.ActorId == serviceID && c.Method == "UpdateService").Select(c => (ServiceDescriptorInfo)c.Arguments[0]).ToList();

        /// <summary>
        /// Asserts failure first, so a wrong message cannot hide an unexpected success.
        /// </summary>
        private static string FailureMessage(ServiceOperationResult result)
        {
            Assert.False(result.Succeeded);
            return result.Message;
        }

        /// <summary>
        /// Reads the description from the cluster itself rather than from the manager, and casts it
        /// because listening services are created stateless.
        /// </summary>
        private static async Task<StatelessServiceDescription> ClusterService(string name) =>
            (StatelessServiceDescription)await new FabricClient().ServiceManager.GetServiceDescriptionAsync(new Uri(Host(name).ServiceUri));

        /// <summary>
        /// Returns null when the ID is not listed; throws if it is listed twice.
        /// </summary>
        private async Task<ServiceInfo> Listed(string serviceID) =>
            (await this.manager.GetServiceListAsync(None)).SingleOrDefault(s => s.Service.ServiceID == serviceID);

        private async Task<HostServiceInfo> ListedHost(string name) =>
            (await this.manager.GetHostServicesListAsync(None)).SingleOrDefault(s => s.Service.ServiceUri == Host(name).ServiceUri);

        /// <summary>
        /// Reads a raw value from the manager's "AppData" dictionary, where configuration updates
        /// save the previous version and data.
        /// </summary>
        private async Task<string> Setting(string key)
        {
            IReliableDictionary<string, string> settings = await this.manager.StateManager.GetOrAddAsync<IReliableDictionary<string, string>>("AppData");
            using (ITransaction tx = this.manager.StateManager.CreateTransaction())
            {
                // Value is null when the key is missing.
                return (await settings.TryGetValueAsync(tx, key)).Value;
            }
        }
    }
}
