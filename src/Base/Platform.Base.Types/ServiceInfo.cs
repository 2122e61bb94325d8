/*
 * Types for a service's reported runtime state, an enabled or disabled status with a time, a
 * message and an optional last result, paired with a bus or host service descriptor. Each Clone
 * makes a deep copy by a JSON round trip, so the copy shares no objects with the source.
 */
namespace SolviLix.Platform.Base.Types
{
    using System;
    using Newtonsoft.Json;

    public enum ServiceStatus
    {
        /// <summary>
        /// Disabled is the enum's zero, so a new status defaults to it.
        /// </summary>
        Disabled,
        Enabled
    }

    public enum ExecutionResult
    {
        Success
    }

    public class ServiceOperationalStatus
    {
        public ServiceStatus Status { get; set; }

        public DateTime OperationTime { get; set; }

        public string Message { get; set; }

        public ExecutionResult? LastResult { get; set; }

        public ServiceOperationalStatus Clone() => DeepCopy.Of(this);
    }

    public class ServiceInfo
    {
        public ServiceDescriptor Service { get; set; }

        public ServiceOperationalStatus ReportedStatus { get; set; }

        public ServiceInfo Clone() => DeepCopy.Of(this);
    }

    public class HostServiceInfo
    {
        public HostServiceDescriptor Service { get; set; }

        public ServiceOperationalStatus ReportedStatus { get; set; }

        public HostServiceInfo Clone() => DeepCopy.Of(this);
    }

    internal static class DeepCopy
    {
        public static T Of<T>(T value) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
    }
}
