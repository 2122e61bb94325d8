/*
 * Writes the stateful services' diagnostics as EventSource events through the one shared instance,
 * Current. Events 1 and 2 record host start-up facts. The three public message methods take a
 * replica's context, put its service name first and pass to private events 3 to 5 by level, and
 * Info and Warning serialize their messages to JSON first.
 */
namespace SolviLix.Platform.SF.ActorsBase
{
    using System.Diagnostics.Tracing;
    using System.Fabric;
    using SolviLix.Platform.Common;

    /// <summary>
    /// The events of the platform's stateful services.
    /// </summary>
    [EventSource(Name = "SolviLix-Platform-SF-StatefulService")]
    public sealed class PlatformStatefulServiceEventSource : EventSource
    {
        public static readonly PlatformStatefulServiceEventSource Current = new PlatformStatefulServiceEventSource();

        [Event(1, Level = EventLevel.Informational, Message = "Service host process {0} registered service type {1}")]
        public void ServiceTypeRegistered(int hostProcessId, string serviceType)
        {
            // Each WriteEvent must use its Event attribute's ID and pass arguments in the method's
            // parameter order, or the event and the manifest disagree.
            this.WriteEvent(1, hostProcessId, serviceType);
        }

        [Event(2, Level = EventLevel.Error, Message = "Service host initialization failed")]
        public void ServiceHostInitializationFailed(string exception)
        {
            this.WriteEvent(2, exception);
        }

        /// <summary>
        /// NonEvent keeps these wrappers out of the manifest, since an event cannot carry a
        /// StatefulServiceContext.
        /// </summary>
        [NonEvent]
        public void VerboseMessage(StatefulServiceContext context, string message)
        {
            this.Verbose(context.ServiceName.ToString(), message);
        }

        [NonEvent]
        public void InfoMessage(StatefulServiceContext context, object message)
        {
            this.Info(context.ServiceName.ToString(), message.ToStringContract());
        }

        [NonEvent]
        public void WarningMessage(StatefulServiceContext context, object message)
        {
            this.Warning(context.ServiceName.ToString(), message.ToStringContract());
        }

        [Event(3, Level = EventLevel.Verbose)]
        private void Verbose(string serviceName, string message)
        {
            this.WriteEvent(3, serviceName, message);
        }

        [Event(4, Level = EventLevel.Informational)]
        private void Info(string serviceName, string message)
        {
            this.WriteEvent(4, serviceName, message);
        }

        [Event(5, Level = EventLevel.Warning)]
        private void Warning(string serviceName, string message)
        {
            this.WriteEvent(5, serviceName, message);
        }
    }
}
