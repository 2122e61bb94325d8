// Stand-in for Service Fabric's reliable state (Microsoft.ServiceFabric.Data): in-memory collections per replica,
// with transactions whose writes their own reads see, that CommitAsync applies together and Dispose drops.
// Every operation completes synchronously.
namespace Microsoft.ServiceFabric.Data
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.ServiceFabric.Data.Collections;

    public interface ITransaction : IDisposable
    {
        Task CommitAsync();
    }

    public interface IReliableStateManager
    {
        ITransaction CreateTransaction();

        Task<T> GetOrAddAsync<T>(string name);
    }

    public readonly struct ConditionalValue<TValue>
    {
        public ConditionalValue(bool hasValue, TValue value)
        {
            this.HasValue = hasValue;
            this.Value = value;
        }

        public bool HasValue { get; }

        public TValue Value { get; }
    }

    public static class AsyncEnumeratorExtensions
    {
        public static ValueTask<bool> MoveNextAsync<T>(this IAsyncEnumerator<T> enumerator, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return enumerator.MoveNextAsync();
        }
    }

    /// <summary>
    /// Whatever type is asked for, GetOrAddAsync always creates a ReliableDictionary from T's
    /// generic arguments, so only dictionaries exist here; Service Fabric also offers reliable
    /// queues.
    /// </summary>
    internal sealed class ReliableStateManager : IReliableStateManager
    {
        private readonly ConcurrentDictionary<string, object> states = new ConcurrentDictionary<string, object>();

        public ITransaction CreateTransaction() => new Transaction();

        // A name holds one collection; asking for it as another type fails, as in a cluster.
        public Task<T> GetOrAddAsync<T>(string name) =>
            Task.FromResult((T)this.states.GetOrAdd(name, _ => Activator.CreateInstance(typeof(ReliableDictionary<,>).MakeGenericType(typeof(T).GetGenericArguments()))));
    }

    internal sealed class Transaction : ITransaction
    {
        private static readonly object CommitGate = new object();

        private readonly Dictionary<object, object> writes = new Dictionary<object, object>();

        private readonly List<Action> applies = new List<Action>();

        public Task CommitAsync()
        {
            lock (CommitGate)
            {
                this.applies.ForEach(apply => apply());
            }

            this.Dispose();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            this.writes.Clear();
            this.applies.Clear();
        }

        internal TWrites WritesTo<TWrites>(object collection, Action<TWrites> apply)
            where TWrites : new()
        {
            if (!this.writes.TryGetValue(collection, out object found))
            {
                TWrites created = new TWrites();
                this.writes.Add(collection, found = created);
                this.applies.Add(() => apply(created));
            }

            return (TWrites)found;
        }
    }
}

namespace Microsoft.ServiceFabric.Data.Collections
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    public interface IReliableDictionary<TKey, TValue>
    {
        Task<ConditionalValue<TValue>> TryGetValueAsync(ITransaction tx, TKey key);

        Task SetAsync(ITransaction tx, TKey key, TValue value);

        Task<ConditionalValue<TValue>> TryRemoveAsync(ITransaction tx, TKey key);

        Task<IAsyncEnumerable<KeyValuePair<TKey, TValue>>> CreateEnumerableAsync(ITransaction tx);
    }

    internal sealed class ReliableDictionary<TKey, TValue> : IReliableDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> committed = new Dictionary<TKey, TValue>();

        public Task<ConditionalValue<TValue>> TryGetValueAsync(ITransaction tx, TKey key) => Task.FromResult(this.Read(tx, key));

        public Task SetAsync(ITransaction tx, TKey key, TValue value)
        {
            // Writes take no locks, so two open transactions can both write one key and the later
            // commit wins; Service Fabric locks the key, so the second writer waits or times out.
            this.Writes(tx)[key] = new ConditionalValue<TValue>(true, value);
            return Task.CompletedTask;
        }

        public Task<ConditionalValue<TValue>> TryRemoveAsync(ITransaction tx, TKey key)
        {
            ConditionalValue<TValue> current = this.Read(tx, key);
            this.Writes(tx)[key] = default;
            return Task.FromResult(current);
        }

        public Task<IAsyncEnumerable<KeyValuePair<TKey, TValue>>> CreateEnumerableAsync(ITransaction tx)
        {
            Dictionary<TKey, ConditionalValue<TValue>> writes = this.Writes(tx);
            lock (this.committed)
            {
                List<KeyValuePair<TKey, TValue>> items = this.committed.Where(e => !writes.ContainsKey(e.Key))
                    .Concat(writes.Where(w => w.Value.HasValue).Select(w => KeyValuePair.Create(w.Key, w.Value.Value)))
                    .ToList();
                return Task.FromResult(items.ToAsyncEnumerable());
            }
        }

        private ConditionalValue<TValue> Read(ITransaction tx, TKey key)
        {
            if (this.Writes(tx).TryGetValue(key, out ConditionalValue<TValue> written))
            {
                return written;
            }

            lock (this.committed)
            {
                return this.committed.TryGetValue(key, out TValue value) ? new ConditionalValue<TValue>(true, value) : default;
            }
        }

        private Dictionary<TKey, ConditionalValue<TValue>> Writes(ITransaction tx) =>
            ((Transaction)tx).WritesTo<Dictionary<TKey, ConditionalValue<TValue>>>(this, this.Apply);

        private void Apply(Dictionary<TKey, ConditionalValue<TValue>> writes)
        {
            lock (this.committed)
            {
                foreach (KeyValuePair<TKey, ConditionalValue<TValue>> write in writes)
                {
                    if (write.Value.HasValue)
                    {
                        this.committed[write.Key] = write.Value.Value;
                    }
                    else
                    {
                        this.committed.Remove(write.Key);
                    }
                }
            }
        }
    }
}
