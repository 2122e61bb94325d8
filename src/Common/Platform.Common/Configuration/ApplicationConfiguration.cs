/*
 * The configuration an application supplies: the same file, assembly and service lists as
 * ApplicationCommonData, but without a version.
 */
namespace SolviLix.Platform.Common.Configuration
{
    using System.Collections.Generic;
    using SolviLix.Platform.Base.Types;

    public class ApplicationConfiguration
    {
        public List<string> CustomFiles { get; set; }

        public List<string> SystemAssemblyNames { get; set; }

        public List<string> ScriptFiles { get; set; }

        public List<HostServiceDescriptor> ListeningServices { get; set; }

        public List<ServiceDescriptor> ScheduledServices { get; set; }
    }
}
