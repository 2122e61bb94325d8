namespace SolviLix.Platform.Base.Types
{
    /// <summary>
    /// A scheduled (bus) service, run by its actor.
    /// </summary>
    public class ServiceDescriptor
    {
        public string ServiceID { get; set; }

        public string ServiceName { get; set; }

        public bool RemovalRequested { get; set; }

        public JobDescriptor Job { get; set; }
    }

    public class JobDescriptor
    {
        public bool StopRequested { get; set; }

        public JobSchedule JobSchedule { get; set; }
    }

    public class JobSchedule
    {
        public int? IntervalSeconds { get; set; }

        public string CronString { get; set; }
    }

    /// <summary>
    /// A listening (host) service, created in the cluster with the given number of instances.
    /// </summary>
    public class HostServiceDescriptor
    {
        public string ServiceUri { get; set; }

        public int InstanceCount { get; set; }
    }

    public class ServiceDescriptorInfo
    {
        public ServiceDescriptor Descriptor { get; set; }

        public string CurrentAppVersion { get; set; }
    }

    public class HostServiceDescriptorInfo
    {
        public HostServiceDescriptor Descriptor { get; set; }

        public string CurrentAppVersion { get; set; }
    }
}
