// Stand-in for Service Fabric's System.Fabric: the replica's context, and a FabricClient over one in-memory
// table of the cluster's services that every FabricClient in the process shares.
namespace System.Fabric
{
    using System.Collections.Generic;
    using System.Fabric.Description;
    using System.Threading.Tasks;

    public sealed class CodePackageActivationContext
    {
        public string ApplicationName { get; set; }
    }

    public sealed class StatefulServiceContext
    {
        public StatefulServiceContext(string applicationName, Uri serviceName)
        {
            this.CodePackageActivationContext = new CodePackageActivationContext { ApplicationName = applicationName };
            this.ServiceName = serviceName;
        }

        public Uri ServiceName { get; }

        public CodePackageActivationContext CodePackageActivationContext { get; }
    }

    public sealed class FabricClient
    {
        private static readonly Dictionary<Uri, ServiceDescription> ClusterServices = new Dictionary<Uri, ServiceDescription>();

        public ServiceManagementClient ServiceManager { get; } = new ServiceManagementClient();

        public sealed class ServiceManagementClient
        {
            /// <summary>
            /// Only records the description: no instances start, and the application and service
            /// type are not checked as Service Fabric checks them.
            /// </summary>
            public Task CreateServiceAsync(ServiceDescription description)
            {
                lock (ClusterServices)
                {
                    if (!ClusterServices.TryAdd(description.ServiceName, description))
                    {
                        // Service Fabric throws FabricElementAlreadyExistsException here, not
                        // InvalidOperationException.
                        throw new InvalidOperationException($"Service '{description.ServiceName}' already exists.");
                    }
                }

                return Task.CompletedTask;
            }

            public Task<ServiceDescription> GetServiceDescriptionAsync(Uri serviceName)
            {
                lock (ClusterServices)
                {
                    return Task.FromResult(ClusterServices.TryGetValue(serviceName, out ServiceDescription found) ? found : throw NotFound(serviceName));
                }
            }

            public Task DeleteServiceAsync(DeleteServiceDescription description)
            {
                lock (ClusterServices)
                {
                    // ForceDelete is ignored.
                    return ClusterServices.Remove(description.ServiceName) ? Task.CompletedTask : throw NotFound(description.ServiceName);
                }
            }

            /// <summary>
            /// Service Fabric reports a missing service with a FabricException subtype, not
            /// KeyNotFoundException.
            /// </summary>
            private static Exception NotFound(Uri serviceName) => new KeyNotFoundException($"Service '{serviceName}' does not exist.");
        }
    }
}

namespace System.Fabric.Description
{
    public class ServiceDescription
    {
        public Uri ApplicationName { get; set; }

        public Uri ServiceName { get; set; }

        public string ServiceTypeName { get; set; }

        public PartitionSchemeDescription PartitionSchemeDescription { get; set; }
    }

    public sealed class StatelessServiceDescription : ServiceDescription
    {
        public int InstanceCount { get; set; }
    }

    public abstract class PartitionSchemeDescription
    {
    }

    public sealed class SingletonPartitionSchemeDescription : PartitionSchemeDescription
    {
    }

    public sealed class DeleteServiceDescription
    {
        public DeleteServiceDescription(Uri serviceName)
        {
            this.ServiceName = serviceName;
        }

        public Uri ServiceName { get; }

        public bool ForceDelete { get; set; }
    }
}
