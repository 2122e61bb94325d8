// Stand-in for Service Fabric's actors (Microsoft.ServiceFabric.Actors): the bus service actors run elsewhere in the
// cluster, so a proxy records each call in ActorProxy.Calls, where callers can read it, and completes.
namespace Microsoft.ServiceFabric.Actors
{
    public interface IActor
    {
    }

    public sealed class ActorId
    {
        private readonly string id;

        public ActorId(string id)
        {
            this.id = id;
        }

        public override string ToString() => this.id;
    }
}

namespace Microsoft.ServiceFabric.Actors.Client
{
    using System.Collections.Concurrent;
    using System.Reflection;
    using System.Threading.Tasks;

    public sealed record ActorCall(string ApplicationName, string ServiceName, string ActorId, string Method, object[] Arguments);

    public class ActorProxy : DispatchProxy
    {
        public static readonly ConcurrentQueue<ActorCall> Calls = new ConcurrentQueue<ActorCall>();

        private ActorCall target;

        public static TActorInterface Create<TActorInterface>(ActorId actorId, string applicationName, string serviceName)
            where TActorInterface : IActor
        {
            TActorInterface proxy = DispatchProxy.Create<TActorInterface, ActorProxy>();
            ((ActorProxy)(object)proxy).target = new ActorCall(applicationName, serviceName, actorId.ToString(), null, null);
            return proxy;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            Calls.Enqueue(this.target with { Method = targetMethod.Name, Arguments = args });
            // Completes at once whatever the method's return type, without reaching any actor;
            // Service Fabric's proxy sends the call to the actor and returns its result.
            return Task.CompletedTask;
        }
    }
}
