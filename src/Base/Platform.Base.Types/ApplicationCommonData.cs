namespace SolviLix.Platform.Base.Types
{
    using System.Collections.Generic;

    /// <summary>
    /// The application's configuration as the Service Manager stores it, under its version.
    /// </summary>
    public class ApplicationCommonData
    {
        public string Version { get; set; }

        public List<string> CustomFiles { get; set; }

        public List<string> SystemAssemblyNames { get; set; }

        public List<string> ScriptFiles { get; set; }

        public List<HostServiceDescriptor> ListeningServices { get; set; }

        public List<ServiceDescriptor> ScheduledServices { get; set; }
    }
}
