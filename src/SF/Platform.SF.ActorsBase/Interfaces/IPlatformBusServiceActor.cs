namespace SolviLix.Platform.SF.ActorsBase.Interfaces
{
    using System.Threading.Tasks;
    using Microsoft.ServiceFabric.Actors;
    using SolviLix.Platform.Base.Types;

    /// <summary>
    /// The actor that drives one bus service.
    /// </summary>
    public interface IPlatformBusServiceActor : IActor
    {
        Task UpdateService(ServiceDescriptorInfo serviceInfo);
    }
}
