/*
 * The service manager's remoting contract, so every method returns a Task and takes and returns
 * serializable data. It covers the application configuration and its version, and two kinds of
 * services. Bus services are keyed by ID, and their changes report success or a message through
 * ServiceOperationResult. Host services are keyed by URI, and their registration and their
 * instances are created and deleted by separate calls. Each kind has a method for posting a
 * service's current operational status.
 */
namespace SolviLix.Platform.SF.ActorsBase.Services
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.ServiceFabric.Services.Remoting;
    using SolviLix.Platform.Base.Types;
    using SolviLix.Platform.Common.Configuration;
    using SolviLix.Platform.Common.Services;

    /// <summary>
    /// The Service Manager as its callers reach it by remoting.
    /// </summary>
    public interface IBusinessServiceManager : IService
    {
        Task UpdateConfiguration(ApplicationConfiguration appConfig, CancellationToken cancellationToken);

        Task<ApplicationCommonData> GetApplicationCommonData();

        Task<string> GetApplicationVersion();

        Task<ServiceOperationResult<string>> CreateOrUpdateBusServiceAsync(ServiceDescriptor service);

        Task<ServiceOperationResult> UpdateServiceAsync(ServiceDescriptor service);

        Task<ServiceOperationResult> StartBusServiceAsync(string serviceID);

        Task<ServiceOperationResult> StopBusServiceAsync(string serviceID);

        Task<ServiceOperationResult> DeleteServiceAsync(string serviceID);

        Task<List<ServiceInfo>> GetServiceListAsync(CancellationToken cancellationToken);

        /// <summary>
        /// The result pairs the descriptor with an application version string, which is the type
        /// the bus actor's UpdateService takes.
        /// </summary>
        Task<ServiceDescriptorInfo> GetBusServiceDescriptorAsync(string serviceID);

        Task ReportServiceCurrentStatus(string serviceID, ServiceOperationalStatus status);

        Task CreateOrUpdateHostServiceRegistrationAsync(HostServiceDescriptor service);

        Task CreateHostServiceInstancesAsync(string serviceUri);

        Task<bool> DeleteHostServiceInstancesAsync(string serviceUri);

        Task DeleteHostServiceRegistrationAsync(string serviceUri);

        Task<List<HostServiceInfo>> GetHostServicesListAsync(CancellationToken cancellationToken);

        Task<HostServiceDescriptorInfo> GetHostServiceDescriptorAsync(string serviceUri);

        Task ReportHostServiceCurrentStatus(string serviceUri, ServiceOperationalStatus status);
    }
}
