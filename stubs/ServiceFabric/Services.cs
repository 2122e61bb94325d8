// Stand-in for Service Fabric's service runtime and remoting (Microsoft.ServiceFabric.Services): the host creates one
// replica of a registered type in this process, opens its listeners and writes its event sources to the console;
// a remoting listener, once opened, makes the replica reachable by ServiceProxy, in process.
namespace Microsoft.ServiceFabric.Services.Runtime
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Tracing;
    using System.Fabric;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.ServiceFabric.Data;
    using Microsoft.ServiceFabric.Services.Communication.Runtime;

    public abstract class StatefulServiceBase
    {
        protected StatefulServiceBase(StatefulServiceContext serviceContext)
        {
            this.Context = serviceContext;
        }

        public StatefulServiceContext Context { get; }

        protected virtual IEnumerable<ServiceReplicaListener> CreateServiceReplicaListeners() => Enumerable.Empty<ServiceReplicaListener>();

        internal void OpenListeners()
        {
            foreach (ServiceReplicaListener listener in this.CreateServiceReplicaListeners())
            {
                listener.Open();
            }
        }
    }

    public class StatefulService : StatefulServiceBase
    {
        protected StatefulService(StatefulServiceContext serviceContext)
            : base(serviceContext)
        {
        }

        public IReliableStateManager StateManager { get; } = new ReliableStateManager();
    }

    public static class ServiceRuntime
    {
        private static ConsoleEventListener diagnostics;

        public static Task RegisterServiceAsync(string serviceTypeName, Func<StatefulServiceContext, StatefulServiceBase> serviceFactory)
        {
            diagnostics ??= new ConsoleEventListener();
            string applicationName = Environment.GetEnvironmentVariable("Fabric_ApplicationName") ?? "fabric:/SolviLix.Platform";
            // The service name is the type name less a trailing Type, not the name the service was
            // created under.
            string serviceName = serviceTypeName.EndsWith("Type") ? serviceTypeName.Substring(0, serviceTypeName.Length - 4) : serviceTypeName;
            // Builds the replica and opens its listeners at once and never calls RunAsync; Service
            // Fabric places replicas when a service is created and runs RunAsync on the primary.
            serviceFactory(new StatefulServiceContext(applicationName, new Uri($"{applicationName}/{serviceName}"))).OpenListeners();
            return Task.CompletedTask;
        }

        /// <summary>Writes the events of the process's own event sources (not the runtime's) to the console.</summary>
        private sealed class ConsoleEventListener : EventListener
        {
            protected override void OnEventSourceCreated(EventSource eventSource)
            {
                if (!eventSource.GetType().Assembly.Location.StartsWith(Path.GetDirectoryName(typeof(object).Assembly.Location)))
                {
                    this.EnableEvents(eventSource, EventLevel.Verbose);
                }
            }

            protected override void OnEventWritten(EventWrittenEventArgs eventData) =>
                Console.WriteLine($"{eventData.EventName}: {string.Join(", ", eventData.Payload)}");
        }
    }
}

namespace Microsoft.ServiceFabric.Services.Communication.Runtime
{
    using System;

    public sealed class ServiceReplicaListener
    {
        internal ServiceReplicaListener(Action open)
        {
            this.Open = open;
        }

        internal Action Open { get; }
    }
}

namespace Microsoft.ServiceFabric.Services.Remoting
{
    public interface IService
    {
    }
}

namespace Microsoft.ServiceFabric.Services.Remoting.Runtime
{
    using System.Collections.Generic;
    using Microsoft.ServiceFabric.Services.Communication.Runtime;
    using Microsoft.ServiceFabric.Services.Remoting.Client;
    using Microsoft.ServiceFabric.Services.Runtime;

    public static class ServiceRemotingExtensions
    {
        public static IEnumerable<ServiceReplicaListener> CreateServiceRemotingReplicaListeners<TStatefulService>(this TStatefulService serviceImplementation)
            where TStatefulService : StatefulServiceBase, IService
        {
            return new[] { new ServiceReplicaListener(() => ServiceProxy.OpenReplicas[serviceImplementation.Context.ServiceName] = serviceImplementation) };
        }
    }
}

namespace Microsoft.ServiceFabric.Services.Remoting.Client
{
    using System;
    using System.Collections.Concurrent;

    public static class ServiceProxy
    {
        internal static readonly ConcurrentDictionary<Uri, IService> OpenReplicas = new ConcurrentDictionary<Uri, IService>();

        public static TServiceInterface Create<TServiceInterface>(Uri serviceUri)
            where TServiceInterface : IService
        {
            // Returns the replica object itself, so calls run in process without serialization and
            // fail here if no listener is open; Service Fabric's proxy resolves the service and
            // sends each call by remoting.
            return OpenReplicas.TryGetValue(serviceUri, out IService replica)
                       ? (TServiceInterface)replica
                       : throw new InvalidOperationException($"No replica of service '{serviceUri}' is open.");
        }
    }
}
