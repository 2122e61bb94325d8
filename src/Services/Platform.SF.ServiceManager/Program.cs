using Microsoft.ServiceFabric.Data.Collections;
using Microsoft.ServiceFabric.Services.Communication.Runtime;
using Microsoft.ServiceFabric.Services.Remoting.Client;
using Microsoft.ServiceFabric.Services.Runtime;
using SolviLix.Platform.Common;
using SolviLix.Platform.SF.ActorsBase;
using System;
using System.Diagnostics;
using System.Fabric;
using System.Linq;
using System.Threading;

namespace SolviLix.Platform.SF.ServiceManager
{ 
    /// <summary>
    /// Host process for the ServiceManager stateful service type; the type name passed below has to
    /// match the one the service manifest declares.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// This is the entry point of the service host process.
        /// </summary>
        private static void Main()
        {
            try
            {
                // The ServiceManifest.XML file defines one or more service type names.
                // Registering a service maps a service type name to a .NET type.
                // When Service Fabric creates an instance of this service type,
                // an instance of the class is created in this host process.

                ServiceRuntime.RegisterServiceAsync("SolviLix.Platform.SF.ServiceManagerType",
                    context => new ServiceManager(context)).GetAwaiter().GetResult();

                // Written only after registration has returned, so a listener that sees this event
                // can expect the type to be registered.
                PlatformStatefulServiceEventSource.Current.ServiceTypeRegistered(Process.GetCurrentProcess().Id, typeof(ServiceManager).Name);

                // Prevents this host process from terminating so services keep running.
                Thread.Sleep(Timeout.Infinite);
            }
            catch (Exception e)
            {
                // Logged before rethrowing so the cause is recorded even though the host process
                // then fails.
                PlatformStatefulServiceEventSource.Current.ServiceHostInitializationFailed(e.ToString());
                // A bare throw keeps the original stack trace.
                throw;
            }
        }
    }
}
