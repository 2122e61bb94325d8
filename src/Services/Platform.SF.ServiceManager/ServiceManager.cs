/*
 * Keeps an application's configuration and its service registrations in reliable dictionaries, and
 * pushes changes out to per-service actors and to cluster services. UpdateConfiguration stores a
 * new serialized configuration under a fresh version GUID. It then reconciles two registries:
 * scheduled "bus" services keyed by ServiceID, each driven by an IPlatformBusServiceActor, and
 * listening "host" services keyed by ServiceUri, each run as a stateless cluster service of
 * NodeHostServiceType. Start, stop, delete and status-report calls change the stored records in
 * their own transactions. Most of them contact actors or the cluster only after committing, so a
 * failure there leaves the stored change in place.
 */
namespace SolviLix.Platform.SF.ServiceManager
{
    using Microsoft.ServiceFabric.Actors.Client;
    using Microsoft.ServiceFabric.Data;
    using Microsoft.ServiceFabric.Data.Collections;
    using Microsoft.ServiceFabric.Services.Communication.Runtime;
    using Microsoft.ServiceFabric.Services.Remoting.Runtime;
    using Microsoft.ServiceFabric.Services.Runtime;
    using System;
    using System.Collections.Generic;
    using System.Fabric;
    using System.Fabric.Description;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Base.Types;
    using SolviLix.Platform.Base.Types.Exceptions;
    using SolviLix.Platform.Base.Types.Nodes;
    using SolviLix.Platform.Common;
    using SolviLix.Platform.Common.Configuration;
    using SolviLix.Platform.Common.Services;
    using SolviLix.Platform.SF.ActorsBase;
    using SolviLix.Platform.SF.ActorsBase.Interfaces;
    using SolviLix.Platform.SF.ActorsBase.Services;

    /// <summary>
    /// Implements IBusinessServiceManager, whose methods are reachable remotely through the
    /// remoting listeners built at the end of the class. Every stored value is cloned before it is
    /// changed and written back with SetAsync, so objects returned by a dictionary are never edited
    /// in place.
    /// </summary>
    internal sealed class ServiceManager : StatefulService, IBusinessServiceManager
    {
        /// <summary>
        /// Name of the string-to-string dictionary that holds all four settings keys declared
        /// below.
        /// </summary>
        private const string AppDataDict = "AppData";

        /// <summary>
        /// Key for the ApplicationCommonData serialized by UpdateConfiguration and read back by
        /// GetApplicationCommonData.
        /// </summary>
        private const string AppDataKey = "AppData";

        /// <summary>
        /// Key for the current version GUID. UpdateConfiguration replaces it, and
        /// GetOrCreateAppVersion creates it when a service call arrives before any configuration
        /// exists.
        /// </summary>
        private const string AppVersionKey = "AppVersion";

        /// <summary>
        /// Holds the data that was current before the latest UpdateConfiguration. Only one earlier
        /// generation is kept.
        /// </summary>
        private const string AppPrevDataKey = "AppPrevDataKey";

        /// <summary>
        /// Holds the version that was current before the latest UpdateConfiguration, paired with
        /// the previous data key.
        /// </summary>
        private const string AppPrevVersionKey = "AppPrevVersionKey";

        /// <summary>
        /// Dictionary of ServiceInfo keyed by ServiceID, holding the scheduled (actor-driven)
        /// services.
        /// </summary>
        private const string BusServiceInfoDict = "BusServices";
        /// <summary>
        /// Dictionary of HostServiceInfo keyed by ServiceUri, holding the listening services run as
        /// stateless cluster services.
        /// </summary>
        private const string HostServiceInfoDict = "HostsServices";

        /// <summary>
        /// Service type used for every stateless service that CreateHostServiceInstancesAsync
        /// creates in the cluster.
        /// </summary>
        private const string NodeHostServiceType = "SolviLix.Platform.SF.NodeHostServiceType";

        public ServiceManager(StatefulServiceContext context)
            : base(context)
        {
        }

        /// <summary>
        /// Runs three steps in order: one transaction stores the new configuration and version,
        /// then bus services are reconciled, then host services. Each step commits on its own. If a
        /// later step throws, the earlier ones stay committed.
        /// </summary>
        public async Task UpdateConfiguration(ApplicationConfiguration appConfig, CancellationToken cancellationToken)
        {
            // The "N" format gives 32 hex digits with no hyphens. A new value is made on every
            // call, so pushing identical content still yields a new version.
            string version = Guid.NewGuid().ToString("N");

            using (ITransaction tx = this.StateManager.CreateTransaction())
            {
                // The version is stored inside the serialized data and also on its own under
                // AppVersionKey. Readers of either one see the same value after commit.
                string appData = new ApplicationCommonData
                {
                        Version = version,
                        CustomFiles = appConfig.CustomFiles,
                        SystemAssemblyNames = appConfig.SystemAssemblyNames,
                        ScriptFiles = appConfig.ScriptFiles,
                        ListeningServices = appConfig.ListeningServices,
                        ScheduledServices = appConfig.ScheduledServices
                }.ToStringContract();

                IReliableDictionary<string, string> settingsDict = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, string>>(AppDataDict);

                // Both reads use the same transaction as the writes below, so the backup and the
                // replacement commit together.
                var prevVersion = await settingsDict.TryGetValueAsync(tx, AppVersionKey);
                var prevData = await settingsDict.TryGetValueAsync(tx, AppDataKey);
                // Backup happens only when both previous entries exist. On the very first
                // configuration neither does, so the two previous keys stay absent.
                if (prevVersion.HasValue && prevData.HasValue)
                {
                    await settingsDict.SetAsync(tx, AppPrevVersionKey, prevVersion.Value);
                    await settingsDict.SetAsync(tx, AppPrevDataKey, prevData.Value);
                }

                // This overwrites the current entries after their old values were copied aside.
                // Running it before the copy would back up the new data instead.
                await settingsDict.SetAsync(tx, AppDataKey, appData);
                await settingsDict.SetAsync(tx, AppVersionKey, version);

                await tx.CommitAsync();
            }

            // Runs after commit, so actors told about the new version can already read it through
            // GetApplicationCommonData or the descriptor getters.
            await this.UpdateBusServices(appConfig, version, cancellationToken);

            // Runs only if bus reconciliation finished without throwing.
            await this.UpdateHostServices(appConfig, version, cancellationToken);
            PlatformStatefulServiceEventSource.Current.VerboseMessage(this.Context, $"Success updating configuration for the application '{this.Context.CodePackageActivationContext.ApplicationName}'");
        }

        /// <summary>
        /// Reconciles the host registry against appConfig.ListeningServices: registrations no
        /// longer listed lose their cluster service and their record, and every listed one is
        /// created or updated. The snapshot is read in its own transaction, and each later change
        /// commits separately.
        /// </summary>
        private async Task UpdateHostServices(ApplicationConfiguration appConfig, string version, CancellationToken cancellationToken)
        {
            IReliableDictionary<string, HostServiceInfo> servicesDict = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, HostServiceInfo>>(HostServiceInfoDict);

            List<HostServiceInfo> allExisting = new List<HostServiceInfo>();
            using (ITransaction tx = this.StateManager.CreateTransaction())
            {
                // The enumeration reads a transactional snapshot. The loop copies each entry out
                // so the list can be used after the transaction is disposed.
                IAsyncEnumerator<KeyValuePair<string, HostServiceInfo>> extgServices = (await servicesDict.CreateEnumerableAsync(tx)).GetAsyncEnumerator();

                while (await extgServices.MoveNextAsync(cancellationToken))
                {
                    ConditionalValue<HostServiceInfo> foundSrvDescr = await servicesDict.TryGetValueAsync(tx, extgServices.Current.Key);
                    // Clone gives a separate copy, so later work on the list cannot touch the
                    // stored values.
                    HostServiceInfo srv = foundSrvDescr.Value.Clone();
                    allExisting.Add(srv);
                }
            }

            // A null ListeningServices makes the Any call yield null, which is not true, so every
            // existing registration counts as removed. Example: stored fabric:/App/A and
            // fabric:/App/B with only B listed gives removeServices = [A].
            IEnumerable<HostServiceInfo> removeServices = allExisting.Where(e => appConfig.ListeningServices?.Any(s => s.ServiceUri == e.Service.ServiceUri) != true);
            // For each removed service, the cluster service is deleted before the record, because
            // DeleteHostServiceInstancesAsync updates the record's status. Deleting the record
            // first would leave nothing to update. Removals run concurrently with each other and
            // with the registrations added next.
            List<Task> regTasks = removeServices.Select(async s =>
            {
                await this.DeleteHostServiceInstancesAsync(s.Service.ServiceUri);
                await this.DeleteHostServiceRegistrationAsync(s.Service.ServiceUri);
            }).ToList();

            // Each listed service goes through CreateOrUpdateHostServiceRegistrationAsync, which
            // throws for a URI outside this application. WhenAll waits for every task and then
            // rethrows, so other registrations still complete.
            regTasks.AddRange(appConfig.ListeningServices?.Select(s => this.CreateOrUpdateHostServiceRegistrationAsync(s)).ToList() ?? new List<Task>());

            await Task.WhenAll(regTasks);
        }

        /// <summary>
        /// Reconciles the bus registry against appConfig.ScheduledServices in one transaction, then
        /// notifies, after commit, the actors of services that are not reported Enabled.
        /// </summary>
        private async Task UpdateBusServices(ApplicationConfiguration appConfig, string version, CancellationToken cancellationToken)
        {
            IReliableDictionary<string, ServiceInfo> servicesDict = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, ServiceInfo>>(BusServiceInfoDict);

            List<ServiceInfo> callActors;
            using (ITransaction tx = this.StateManager.CreateTransaction())
            {
                List<ServiceInfo> allExisting = await this.GetAllBusExistingClonnedAsync(servicesDict, tx, cancellationToken);

                // New means the ServiceID is not in the snapshot. These get a Disabled status and
                // exist only in memory until the loop below stores them.
                List<ServiceInfo> newServices = appConfig.ScheduledServices
                                                         ?.Where(s => !allExisting.Any(e => e.Service.ServiceID == s.ServiceID))
                                                         .Select(s => NewBusServiceInfo(s)).ToList() ?? new List<ServiceInfo>();

                // Deferred query. It is evaluated at the Any and foreach below, against the
                // snapshot, which writes in this transaction do not change. A null
                // ScheduledServices marks every existing service for removal.
                IEnumerable<ServiceInfo> removeServices = allExisting.Where(e => appConfig.ScheduledServices?.Any(s => s.ServiceID == e.Service.ServiceID) != true);

                List<ServiceInfo> allMentioned = new List<ServiceInfo>(allExisting);

                allMentioned.AddRange(newServices);

                // This set includes services being removed, and for existing services it holds the
                // stored descriptors read above, not the ones in appConfig. Example: stored A
                // (Enabled) and B (Disabled), config [B, C] gives remove [A], callActors [B
                // (stored copy), C].
                callActors = allMentioned.Where(s => s.ReportedStatus == null || s.ReportedStatus.Status != ServiceStatus.Enabled).ToList();

                if (removeServices.Any())
                {
                    foreach (ServiceInfo srvInfo in removeServices)
                    {
                        // Removed services are not deleted here. They are rewritten with stop and
                        // removal flags so the actor can react to them.
                        await this.RequestStopAndRemoval(srvInfo, servicesDict, tx);
                    }
                }

                if (appConfig.ScheduledServices?.Any() == true)
                {
                    // Each configured descriptor replaces its stored entry. It keeps the
                    // previously reported status when there was one, and otherwise the new
                    // Disabled status.
                    foreach (ServiceDescriptor service in appConfig.ScheduledServices)
                    {
                        ServiceInfo srvInfo = NewBusServiceInfo(service);
                        srvInfo.ReportedStatus = allExisting.FirstOrDefault(e => e.Service.ServiceID == service.ServiceID)?.ReportedStatus ?? srvInfo.ReportedStatus;
                        await servicesDict.SetAsync(tx, service.ServiceID, srvInfo);
                    }
                }

                // Removal flags and new descriptors commit together. The actor calls below happen
                // only after this succeeds.
                await tx.CommitAsync();
            }

            // Actor calls run concurrently. If any fails, WhenAll rethrows after all have
            // finished, but the registry change is already committed.
            List<Task> updTasks = callActors.Select(srv => this.SendUpdateRequestToActorAsync(srv.Service, version)).ToList();
            await Task.WhenAll(updTasks);
        }

        /// <summary>
        /// Returns null until UpdateConfiguration has stored data. A version made only by
        /// GetOrCreateAppVersion does not create this entry.
        /// </summary>
        public async Task<ApplicationCommonData> GetApplicationCommonData()
        {
            IReliableDictionary<string, string> settings = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, string>>(AppDataDict);
            using (ITransaction tx = this.StateManager.CreateTransaction())
            {
                var res = await settings.TryGetValueAsync(tx, AppDataKey);
                return res.HasValue
                               ? res.Value.Deserialize<ApplicationCommonData>()
                               : null;
            }
        }

        /// <summary>
        /// Returns null when no version has been stored yet by either UpdateConfiguration or
        /// GetOrCreateAppVersion.
        /// </summary>
        public async Task<string> GetApplicationVersion()
        {
            IReliableDictionary<string, string> settings = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, string>>(AppDataDict);
            using (ITransaction tx = this.StateManager.CreateTransaction())
            {
                var res = await settings.TryGetValueAsync(tx, AppVersionKey);
                return res.HasValue
                               ? res.Value
                               : null;
            }
        }

        /// <summary>
        /// Sends the descriptor and version to the actor whose ID is the ServiceID. The version may
        /// be null, as DeleteServiceAsync passes.
        /// </summary>
        private async Task SendUpdateRequestToActorAsync(ServiceDescriptor srv, string version)
        {
            IPlatformBusServiceActor actor = this.GetBusServiceActor(srv.ServiceID);
            await actor.UpdateService(new ServiceDescriptorInfo { Descriptor = srv, CurrentAppVersion = version });
            PlatformStatefulServiceEventSource.Current.VerboseMessage(this.Context, $"Sent service update request to the actor");
        }

        /// <summary>
        /// Edits the given ServiceInfo (a clone made by the caller) and stages the write in the
        /// caller's transaction. Nothing is committed here.
        /// </summary>
        private Task RequestStopAndRemoval(ServiceInfo srvInfo, IReliableDictionary<string, ServiceInfo> servicesDict, ITransaction tx)
        {
            srvInfo.Service.Job.StopRequested = true;
            srvInfo.Service.RemovalRequested = true;
            return servicesDict.SetAsync(tx, srvInfo.Service.ServiceID, srvInfo);
        }

        /// <summary>
        /// Reads every bus entry inside the caller's transaction and returns clones. The caller
        /// owns the transaction and its commit.
        /// </summary>
        private async Task<List<ServiceInfo>> GetAllBusExistingClonnedAsync(IReliableDictionary<string, ServiceInfo> servicesDict, ITransaction tx, CancellationToken cancellationToken)
        {
            List<ServiceInfo> allExisting = new List<ServiceInfo>();

            IAsyncEnumerator<KeyValuePair<string, ServiceInfo>> extgServices = (await servicesDict.CreateEnumerableAsync(tx)).GetAsyncEnumerator();

            while (await extgServices.MoveNextAsync(cancellationToken))
            {
                ConditionalValue<ServiceInfo> foundSrvDescr = await servicesDict.TryGetValueAsync(tx, extgServices.Current.Key);
                ServiceInfo srv = foundSrvDescr.Value.Clone();
                allExisting.Add(srv);
            }

            return allExisting;
        }

        /// <summary>
        /// Stores or replaces one bus service while keeping its reported status, decides its stop
        /// flag, commits, and then notifies its actor. Actor failures propagate to the caller after
        /// the record is saved.
        /// </summary>
        public async Task<ServiceOperationResult<string>> CreateOrUpdateBusServiceAsync(ServiceDescriptor service)
        {
            IReliableDictionary<string, ServiceInfo> servicesDict = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, ServiceInfo>>(BusServiceInfoDict);
            IReliableDictionary<string, string> settings = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, string>>(AppDataDict);

            string appVersion;

            using (ITransaction tx = this.StateManager.CreateTransaction())
            {
                // Creates a version when none exists, so the actor always gets a non-null version.
                // The new version is saved by this method's commit.
                appVersion = await GetOrCreateAppVersion(settings, tx);

                ServiceInfo srvInfo = new ServiceInfo
                {
                        Service = service,
                        ReportedStatus = new ServiceOperationalStatus
                        {
                                Status = ServiceStatus.Disabled,
                                OperationTime = DateTime.UtcNow
                        }
                };

                ConditionalValue<ServiceInfo> existing = await servicesDict.TryGetValueAsync(tx, service.ServiceID);
                // On update the previous status is kept (cloned). A stored null status stays null
                // instead of the Disabled default above.
                if (existing.HasValue)
                {
                    srvInfo.ReportedStatus = existing.Value.ReportedStatus?.Clone();

                    if (existing.Value.Service?.Job != null)
                    {
                        // The flag is forced on when the service is not known to be running
                        // (status missing or Disabled). When it is Enabled, the flag sent by the
                        // caller is kept. Example: stored status Disabled gives StopRequested =
                        // true.
                        srvInfo.Service.Job.StopRequested = srvInfo.ReportedStatus == null || srvInfo.ReportedStatus.Status == ServiceStatus.Disabled;
                    }
                }
                else
                {
                    // A newly registered service is saved with a stop request.
                    // StartBusServiceAsync is what clears it.
                    srvInfo.Service.Job.StopRequested = true;
                }

                await servicesDict.SetAsync(tx, service.ServiceID, srvInfo);

                await tx.CommitAsync();
            }

            // Notified after commit, so the actor reading this service's descriptor sees the new
            // record.
            await this.SendUpdateRequestToActorAsync(service, appVersion);

            return new ServiceOperationResult<string> { Data = service.ServiceID };
        }

        /// <summary>
        /// Validates the URI, stores or replaces the registration while keeping its reported
        /// status, and recreates the cluster service only if one is already running.
        /// </summary>
        public async Task CreateOrUpdateHostServiceRegistrationAsync(HostServiceDescriptor service)
        {
            var appUri = this.Context.CodePackageActivationContext.ApplicationName;
            // A plain string prefix check: with application fabric:/App, fabric:/App/Listener
            // passes, and fabric:/Other/Listener throws before anything is stored.
            if (!service.ServiceUri.StartsWith(appUri))
            {
                throw new SolviLixGeneralException($"Listening Service '{service.ServiceUri}' does not belong in application '{appUri}'.");
            }

            // Default record for a first registration. It is Disabled because no cluster service
            // has been created for it yet.
            HostServiceInfo srvInfo = new HostServiceInfo
            {
                    Service = service,
                    ReportedStatus = new ServiceOperationalStatus
                    {
                            Status = ServiceStatus.Disabled,
                            OperationTime = DateTime.UtcNow
                    }
            };
            IReliableDictionary<string, HostServiceInfo> servicesDict = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, HostServiceInfo>>(HostServiceInfoDict);
            using (ITransaction tx = this.StateManager.CreateTransaction())
            {
                ConditionalValue<HostServiceInfo> existingRegn = await servicesDict.TryGetValueAsync(tx, service.ServiceUri);
                if (existingRegn.HasValue)
                {
                    // Keeps the earlier status, including null, so re-registering does not reset
                    // what was last reported.
                    srvInfo.ReportedStatus = existingRegn.Value.ReportedStatus?.Clone();
                }

                await servicesDict.SetAsync(tx, service.ServiceUri, srvInfo);
                await tx.CommitAsync();
            }

            // Deletion also marks the record Disabled. It returns true only when a cluster service
            // existed, and only then is one created again, so new settings such as InstanceCount
            // take effect. A registration with no running service stays without one.
            bool existingSrv = await this.DeleteHostServiceInstancesAsync(service.ServiceUri);

            if (existingSrv)
            {
                await this.CreateHostServiceInstancesAsync(service.ServiceUri);
            }
        }

        /// <summary>
        /// Creates the stateless cluster service for a stored registration and marks the record
        /// Enabled. It throws SolviLixServiceNotFoundException when no registration exists.
        /// </summary>
        public async Task CreateHostServiceInstancesAsync(string serviceUri)
        {
            var appUri = this.Context.CodePackageActivationContext.ApplicationName;
            IReliableDictionary<string, HostServiceInfo> servicesDict = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, HostServiceInfo>>(HostServiceInfoDict);
            using (ITransaction tx = this.StateManager.CreateTransaction())
            {
                ConditionalValue<HostServiceInfo> existing = await servicesDict.TryGetValueAsync(tx, serviceUri);
                if (!existing.HasValue)
                {
                    throw new SolviLixServiceNotFoundException($"Service registration was not found for service '{serviceUri}' in application '{appUri}'.");
                }

                FabricClient fabricClient = new FabricClient();

                // Singleton partition, with the instance count taken from the stored registration,
                // and always the NodeHostServiceType type.
                StatelessServiceDescription serviceDescription = new StatelessServiceDescription
                {
                        ApplicationName = new Uri(appUri),
                        InstanceCount = existing.Value.Service.InstanceCount,
                        PartitionSchemeDescription = new SingletonPartitionSchemeDescription(),
                        ServiceName = new Uri(serviceUri),
                        ServiceTypeName = NodeHostServiceType
                };

                // Called while the transaction is open. If creation throws, the transaction is
                // disposed uncommitted and the stored status stays as it was.
                await fabricClient.ServiceManager.CreateServiceAsync(serviceDescription);

                // Status fields are set on a clone, creating the status object when it is missing,
                // and committed with the creation.
                HostServiceInfo srvInfo = existing.Value.Clone();
                if (srvInfo.ReportedStatus == null)
                {
                    srvInfo.ReportedStatus = new ServiceOperationalStatus();
                }

                srvInfo.ReportedStatus.Status = ServiceStatus.Enabled;
                srvInfo.ReportedStatus.OperationTime = DateTime.UtcNow;
                srvInfo.ReportedStatus.Message = "Enabled by service manager";
                srvInfo.ReportedStatus.LastResult = ExecutionResult.Success;

                await servicesDict.SetAsync(tx, serviceUri, srvInfo);
                await tx.CommitAsync();
            }
        }

        /// <summary>
        /// Force-deletes the cluster service if one is found, then marks any stored registration
        /// Disabled. Returns whether a cluster service existed.
        /// </summary>
        public async Task<bool> DeleteHostServiceInstancesAsync(string serviceUri)
        {
            ServiceDescription existingSrv = null;
            FabricClient fabricClient = new FabricClient();
            try
            {
                // Any exception from the lookup is swallowed and treated as "no such service", so
                // a missing service leads to no delete call.
                existingSrv = await fabricClient.ServiceManager.GetServiceDescriptionAsync(new Uri(serviceUri));
            }
            catch
            {
            }

            if (existingSrv != null)
            {
                // ForceDelete removes the service without waiting for its replicas to close
                // gracefully.
                DeleteServiceDescription serviceDescription = new DeleteServiceDescription(new Uri(serviceUri)) { ForceDelete = true };
                await fabricClient.ServiceManager.DeleteServiceAsync(serviceDescription);
            }

            IReliableDictionary<string, HostServiceInfo> servicesDict = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, HostServiceInfo>>(HostServiceInfoDict);
            using (ITransaction tx = this.StateManager.CreateTransaction())
            {
                ConditionalValue<HostServiceInfo> existing = await servicesDict.TryGetValueAsync(tx, serviceUri);

                // With no registration there is nothing to write. The transaction is then disposed
                // without a commit.
                if (existing.HasValue)
                {
                    HostServiceInfo srvInfo = existing.Value.Clone();
                    if (srvInfo.ReportedStatus == null)
                    {
                        srvInfo.ReportedStatus = new ServiceOperationalStatus();
                    }

                    srvInfo.ReportedStatus.Status = ServiceStatus.Disabled;
                    srvInfo.ReportedStatus.OperationTime = DateTime.UtcNow;
                    // The message records whether a running service was actually removed or none
                    // was found.
                    srvInfo.ReportedStatus.Message = existingSrv == null ? "Not enabled" : "Disabled by service manager";

                    await servicesDict.SetAsync(tx, serviceUri, srvInfo);
                    await tx.CommitAsync();
                }
            }

            // Used by CreateOrUpdateHostServiceRegistrationAsync to decide whether to recreate
            // instances.
            return existingSrv != null;
        }

        /// <summary>
        /// Removes only the stored registration and does nothing when it is absent. Any cluster
        /// service is left alone, which is why callers delete instances first.
        /// </summary>
        public async Task DeleteHostServiceRegistrationAsync(string serviceUri)
        {
            IReliableDictionary<string, HostServiceInfo> servicesDict = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, HostServiceInfo>>(HostServiceInfoDict);
            using (ITransaction tx = this.StateManager.CreateTransaction())
            {
                await servicesDict.TryRemoveAsync(tx, serviceUri);

                await tx.CommitAsync();
            }
        }

        /// <summary>
        /// The new version is staged in the caller's transaction and persists only if the caller
        /// commits. StartBusServiceAsync and StopBusServiceAsync can return without committing,
        /// which discards it.
        /// </summary>
        private static async Task<string> GetOrCreateAppVersion(IReliableDictionary<string, string> settings, ITransaction tx)
        {
            ConditionalValue<string> appVersionStt = await settings.TryGetValueAsync(tx, AppVersionKey);
            string appVersion;
            if (!appVersionStt.HasValue)
            {
                appVersion = Guid.NewGuid().ToString("N");
                await settings.SetAsync(tx, AppVersionKey, appVersion);
            }
            else
            {
                appVersion = appVersionStt.Value;
            }

            return appVersion;
        }

        /// <summary>
        /// Builds a Disabled host record stamped with the current UTC time, the same shape as the
        /// one built inline during registration.
        /// </summary>
        private static HostServiceInfo NewHostServiceInfo(HostServiceDescriptor service)
        {
            return new HostServiceInfo
            {
                    Service = service,
                    ReportedStatus = new ServiceOperationalStatus
                    {
                            Status = ServiceStatus.Disabled,
                            OperationTime = DateTime.UtcNow
                    }
            };
        }

        /// <summary>
        /// Builds a Disabled bus record stamped with the current UTC time. Used for new services
        /// and for any service UpdateServiceAsync overwrites.
        /// </summary>
        private static ServiceInfo NewBusServiceInfo(ServiceDescriptor service)
        {
            return new ServiceInfo
            {
                    Service = service,
                    ReportedStatus = new ServiceOperationalStatus
                    {
                            Status = ServiceStatus.Disabled,
                            OperationTime = DateTime.UtcNow
                    }
            };
        }

        /// <summary>
        /// Removes the entry at once, unlike the flag-based removal in UpdateBusServices. It then
        /// notifies the actor even when the ID was not found, and always returns success unless the
        /// actor call throws.
        /// </summary>
        public async Task<ServiceOperationResult> DeleteServiceAsync(string serviceID)
        {
            PlatformStatefulServiceEventSource.Current.VerboseMessage(this.Context, $"About to delete service {serviceID}");
            IReliableDictionary<string, ServiceInfo> servicesDict = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, ServiceInfo>>(BusServiceInfoDict);

            ConditionalValue<ServiceInfo> srvRes;
            using (ITransaction tx = this.StateManager.CreateTransaction())
            {
                srvRes = await servicesDict.TryRemoveAsync(tx, serviceID);

                await tx.CommitAsync();
            }

            if (srvRes.HasValue)
            {
                // Only the log text depends on the removed status. An Enabled service is reported
                // as finishing its current job, which is left to the actor.
                if (srvRes.Value.ReportedStatus != null && srvRes.Value.ReportedStatus.Status == ServiceStatus.Enabled)
                {
                    PlatformStatefulServiceEventSource.Current.InfoMessage(this.Context, new { Message = "The service will be deleted after finishing current job.", ServiceName = srvRes.Value.Service.ServiceName, ServiceId = serviceID });
                }
                else
                {
                    PlatformStatefulServiceEventSource.Current.InfoMessage(this.Context, new { Message = "Deleted service.", ServiceName = srvRes.Value.Service.ServiceName, ServiceId = serviceID });
                }
            }
            else
            {
                PlatformStatefulServiceEventSource.Current.WarningMessage(this.Context, new { Message = "Can't delete service. Not found", ServiceName = "", ServiceId = serviceID });
            }

            // The actor gets a minimal descriptor carrying only the ID and the removal flag, and
            // no version.
            await this.SendUpdateRequestToActorAsync(new ServiceDescriptor
                                                     {
                                                             ServiceID = serviceID,
                                                             RemovalRequested = true
                                                     },
                                                     null);

            return ServiceOperationResult.Success();
        }

        /// <summary>
        /// Returns the stored values as read, without cloning, and an empty list when nothing is
        /// registered.
        /// </summary>
        public async Task<List<ServiceInfo>> GetServiceListAsync(CancellationToken cancellationToken)
        {
            IReliableDictionary<string, ServiceInfo> services = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, ServiceInfo>>(BusServiceInfoDict);
            List<ServiceInfo> lst = new List<ServiceInfo>();
            using (ITransaction tx = this.StateManager.CreateTransaction())
            {
                IAsyncEnumerable<KeyValuePair<string, ServiceInfo>> enumerable = await services.CreateEnumerableAsync(tx);
                IAsyncEnumerator<KeyValuePair<string, ServiceInfo>> dict = enumerable.GetAsyncEnumerator();

                while (await dict.MoveNextAsync(cancellationToken))
                {
                    lst.Add(dict.Current.Value);
                }
            }

            return lst;
        }

        /// <summary>
        /// Same pattern for host registrations. It returns an empty list when none exist.
        /// </summary>
        public async Task<List<HostServiceInfo>> GetHostServicesListAsync(CancellationToken cancellationToken)
        {
            IReliableDictionary<string, HostServiceInfo> services = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, HostServiceInfo>>(HostServiceInfoDict);
            List<HostServiceInfo> lst = new List<HostServiceInfo>();
            using (ITransaction tx = this.StateManager.CreateTransaction())
            {
                IAsyncEnumerable<KeyValuePair<string, HostServiceInfo>> enumerable = await services.CreateEnumerableAsync(tx);
                IAsyncEnumerator<KeyValuePair<string, HostServiceInfo>> dict = enumerable.GetAsyncEnumerator();

                while (await dict.MoveNextAsync(cancellationToken))
                {
                    lst.Add(dict.Current.Value);
                }
            }

            return lst;
        }

        /// <summary>
        /// Never throws for an unknown URI. Either field is null when its entry is missing.
        /// </summary>
        public async Task<HostServiceDescriptorInfo> GetHostServiceDescriptorAsync(string serviceUri)
        {
            IReliableDictionary<string, string> settings = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, string>>(AppDataDict);
            IReliableDictionary<string, HostServiceInfo> servicesDict = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, HostServiceInfo>>(HostServiceInfoDict);
            using (ITransaction tx = this.StateManager.CreateTransaction())
            {
                ConditionalValue<HostServiceInfo> serviceInfo = await servicesDict.TryGetValueAsync(tx, serviceUri);
                ConditionalValue<string> appVersion = await settings.TryGetValueAsync(tx, AppVersionKey);

                return new HostServiceDescriptorInfo
                {
                        CurrentAppVersion = appVersion.HasValue ? appVersion.Value : null,
                        Descriptor = serviceInfo.HasValue ? serviceInfo.Value.Service : null
                };
            }
        }

        /// <summary>
        /// Same as the host variant, but keyed by ServiceID in the bus registry.
        /// </summary>
        public async Task<ServiceDescriptorInfo> GetBusServiceDescriptorAsync(string serviceID)
        {
            IReliableDictionary<string, string> settings = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, string>>(AppDataDict);
            IReliableDictionary<string, ServiceInfo> servicesDict = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, ServiceInfo>>(BusServiceInfoDict);
            using (ITransaction tx = this.StateManager.CreateTransaction())
            {
                ConditionalValue<ServiceInfo> serviceInfo = await servicesDict.TryGetValueAsync(tx, serviceID);
                ConditionalValue<string> appVersion = await settings.TryGetValueAsync(tx, AppVersionKey);

                return new ServiceDescriptorInfo
                {
                        CurrentAppVersion = appVersion.HasValue ? appVersion.Value : null,
                        Descriptor = serviceInfo.HasValue ? serviceInfo.Value.Service : null
                };
            }
        }

        /// <summary>
        /// Clears a pending stop request, commits, and then tells the actor. It fails without
        /// contacting the actor when the service is missing, marked for removal, or has no
        /// schedule.
        /// </summary>
        public async Task<ServiceOperationResult> StartBusServiceAsync(string serviceID)
        {
            PlatformStatefulServiceEventSource.Current.VerboseMessage(this.Context, $"About to start service {serviceID}");
            IReliableDictionary<string, ServiceInfo> servicesDict = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, ServiceInfo>>(BusServiceInfoDict);
            IReliableDictionary<string, string> settings = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, string>>(AppDataDict);

            ServiceInfo srv = null;
            string appVersion;

            using (ITransaction tx = this.StateManager.CreateTransaction())
            {
                appVersion = await GetOrCreateAppVersion(settings, tx);

                ConditionalValue<ServiceInfo> srvRes = await servicesDict.TryGetValueAsync(tx, serviceID);
                // A service marked for removal is reported as not found, so it cannot be
                // restarted.
                if (!srvRes.HasValue || srvRes.Value.Service.RemovalRequested)
                {
                    PlatformStatefulServiceEventSource.Current.WarningMessage(this.Context, new { Message = $"Can't start service. Not found.", ServiceId = serviceID });
                    return ServiceOperationResult.Failure($"Can't start service. Not found.");
                }

                srv = srvRes.Value.Clone();
                // At least one of IntervalSeconds or CronString must be set. Example: a job with
                // only a cron string passes, and one with neither fails.
                if (srv.Service?.Job?.JobSchedule?.IntervalSeconds == null && srv.Service?.Job?.JobSchedule?.CronString == null)
                {
                    PlatformStatefulServiceEventSource.Current.WarningMessage(this.Context, new { Message = $"Can't start service. Not scheduled.", ServiceId = serviceID, Name = srv.Service?.ServiceName });
                    return ServiceOperationResult.Failure($"Can't start service. Not scheduled.");
                }

                // The record is rewritten only when the flag is set. The commit below still runs
                // and saves any newly created version.
                if (srv.Service.Job.StopRequested)
                {
                    // The service has been asked to stop. We have to set that to cancel stop.
                    srv.Service.Job.StopRequested = false;
                    await servicesDict.SetAsync(tx, serviceID, srv);
                }

                await tx.CommitAsync();
            }

            try
            {
                // Actor failures are logged and success is still returned, because the cleared
                // stop flag is already committed.
                await this.SendUpdateRequestToActorAsync(srv.Service, appVersion);
            }
            catch (Exception ex)
            {
                PlatformStatefulServiceEventSource.Current.WarningMessage(this.Context, new { Message = "Error calling actor to stop service.", ServiceId = serviceID, ExceptionMessage = ex.GetBaseException().Message });
            }

            return ServiceOperationResult.Success();
        }

        /// <summary>
        /// The actor ID is the full serviceID. The actor service under this application is named by
        /// NodePointer's Service part for that ID.
        /// </summary>
        private IPlatformBusServiceActor GetBusServiceActor(string serviceID)
        {
            NodePointer ptr = new NodePointer(serviceID);
            IPlatformBusServiceActor actor = ActorProxy.Create<IPlatformBusServiceActor>(new Microsoft.ServiceFabric.Actors.ActorId(serviceID), this.Context.CodePackageActivationContext.ApplicationName, ptr.Service);
            return actor;
        }

        /// <summary>
        /// Saves a stop request, then notifies the actor with best effort. It fails only when the
        /// service is not found.
        /// </summary>
        public async Task<ServiceOperationResult> StopBusServiceAsync(string serviceID)
        {
            PlatformStatefulServiceEventSource.Current.VerboseMessage(this.Context, $"About to stop service {serviceID}");
            IReliableDictionary<string, ServiceInfo> servicesDict = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, ServiceInfo>>(BusServiceInfoDict);
            IReliableDictionary<string, string> settings = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, string>>(AppDataDict);

            ServiceInfo srv;
            string appVersion;

            using (ITransaction tx = this.StateManager.CreateTransaction())
            {
                appVersion = await GetOrCreateAppVersion(settings, tx);
                ConditionalValue<ServiceInfo> srvRes = await servicesDict.TryGetValueAsync(tx, serviceID);

                if (!srvRes.HasValue)
                {
                    PlatformStatefulServiceEventSource.Current.WarningMessage(this.Context, new { Message = "Can't stop service. Not found.", ServiceId = serviceID });
                    return ServiceOperationResult.Failure($"Can't stop service. Not found.");
                }

                srv = srvRes.Value.Clone();

                // Only a service with a Job gets the flag and a commit. Without one, the
                // transaction is disposed uncommitted, yet the actor is still notified below.
                if (srvRes.Value.Service?.Job != null)
                {
                    // Issue "stop" immediately. If the service is currently running, the actor will have a chance to handle that
                    srv.Service.Job.StopRequested = true;

                    await servicesDict.SetAsync(tx, serviceID, srv);
                    await tx.CommitAsync();
                    PlatformStatefulServiceEventSource.Current.VerboseMessage(this.Context, $"Saved stop request in the Service Manager's state.");
                }
            }

            try
            {
                // Sending 'stop' request only to notify the actor (if it is not sleeping). Sleeping actor will read the request state deactivating.
                await this.SendUpdateRequestToActorAsync(srv.Service, appVersion);
            }
            catch (Exception ex)
            {
                // Actor errors are logged and not rethrown, because the stop request is already
                // saved.
                PlatformStatefulServiceEventSource.Current.WarningMessage(this.Context, new { Message = "Error calling actor to stop service.", ServiceId = serviceID, ServiceName = srv.Service?.ServiceName, ExceptionMessage = ex.GetBaseException().Message });
            }

            PlatformStatefulServiceEventSource.Current.InfoMessage(this.Context, new { Message = "Stopped the service.", ServiceName = srv.Service?.ServiceName, ServiceId = serviceID });
            return ServiceOperationResult.Success();
        }

        /// <summary>
        /// Overwrites or inserts the record with a fresh Disabled status, dropping any reported
        /// status. No actor is notified.
        /// </summary>
        public async Task<ServiceOperationResult> UpdateServiceAsync(ServiceDescriptor service)
        {
            PlatformStatefulServiceEventSource.Current.VerboseMessage(this.Context, $"About to stop service {service.ServiceID}");
            IReliableDictionary<string, ServiceInfo> services = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, ServiceInfo>>(BusServiceInfoDict);

            using (ITransaction tx = this.StateManager.CreateTransaction())
            {
                await services.SetAsync(tx, service.ServiceID, NewBusServiceInfo(service));
                await tx.CommitAsync();
            }

            return ServiceOperationResult.Success();
        }

        /// <summary>
        /// Reports for unknown IDs are ignored. Otherwise the whole status object replaces the
        /// previous one.
        /// </summary>
        public async Task ReportServiceCurrentStatus(string serviceID, ServiceOperationalStatus status)
        {
            IReliableDictionary<string, ServiceInfo> servicesDict = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, ServiceInfo>>(BusServiceInfoDict);

            using (ITransaction tx = this.StateManager.CreateTransaction())
            {
                ConditionalValue<ServiceInfo> tmp = await servicesDict.TryGetValueAsync(tx, serviceID);
                if (!tmp.HasValue)
                {
                    return;
                }

                ServiceInfo srv = tmp.Value.Clone();
                srv.ReportedStatus = status;
                await servicesDict.SetAsync(tx, serviceID, srv);
                await tx.CommitAsync();
            }
        }

        /// <summary>
        /// Same rule for host registrations: unknown URIs are ignored, and the status is replaced
        /// as a whole.
        /// </summary>
        public async Task ReportHostServiceCurrentStatus(string serviceUri, ServiceOperationalStatus status)
        {
            IReliableDictionary<string, HostServiceInfo> servicesDict = await this.StateManager.GetOrAddAsync<IReliableDictionary<string, HostServiceInfo>>(HostServiceInfoDict);

            using (ITransaction tx = this.StateManager.CreateTransaction())
            {
                ConditionalValue<HostServiceInfo> tmp = await servicesDict.TryGetValueAsync(tx, serviceUri);
                if (!tmp.HasValue)
                {
                    return;
                }

                HostServiceInfo srv = tmp.Value.Clone();
                srv.ReportedStatus = status;
                await servicesDict.SetAsync(tx, serviceUri, srv);
                await tx.CommitAsync();
            }
        }

        /// <summary>
        /// Optional override to create listeners (e.g., HTTP, Service Remoting, WCF, etc.) for this service replica to handle client or user requests.
        /// </summary>
        /// <returns>A collection of listeners.</returns>
        protected override IEnumerable<ServiceReplicaListener> CreateServiceReplicaListeners()
        {
            // Remoting listeners make this class's remoting interface methods callable by clients
            // and actors.
            return this.CreateServiceRemotingReplicaListeners();
        }
    }
}
