/*
 * Serializes work per key within the process. Each key maps to a reference-counted
 * SemaphoreSlim(1, 1) in a static dictionary that is guarded by locking on the dictionary itself.
 * Lock counts the caller in, then blocks synchronously on Wait. Disposing the returned Releaser
 * counts it out, drops the entry at zero, and releases the semaphore. RunWithLock wraps a body so
 * the release happens even when the body throws.
 */
namespace VALRETRA.Common.Helpers
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Collections.Generic;

    public class ObjectLock
    {
        public static AsyncDuplicateLock asyncDuplicateLock = new AsyncDuplicateLock();
        public sealed class AsyncDuplicateLock
        {
            /// <summary>
            /// Static, so every AsyncDuplicateLock instance shares the same key table.
            /// </summary>
            private static readonly Dictionary<object, RefCounted<SemaphoreSlim>> SemaphoreSlims = new Dictionary<object, RefCounted<SemaphoreSlim>>();

            private sealed class RefCounted<T>
            {
                public RefCounted(T value)
                {
                    this.RefCount = 1;
                    this.Value = value;
                }

                public int RefCount { get; set; }

                public T Value { get; private set; }
            }

            private SemaphoreSlim GetOrCreate(object key)
            {
                RefCounted<SemaphoreSlim> item;
                lock (SemaphoreSlims)
                {
                    if (SemaphoreSlims.TryGetValue(key, out item))
                    {
                        // The count includes callers still waiting, not just the holder, so the
                        // entry survives while anyone is queued on it.
                        ++item.RefCount;
                    }
                    else
                    {
                        item = new RefCounted<SemaphoreSlim>(new SemaphoreSlim(1, 1));
                        SemaphoreSlims[key] = item;
                    }
                }

                return item.Value;
            }

            public IDisposable Lock(object key)
            {
                // Wait runs outside the dictionary lock, so a caller blocked on one key does not
                // stall other keys.
                this.GetOrCreate(key).Wait();
                return new Releaser { Key = key };
            }

            private sealed class Releaser : IDisposable
            {
                public object Key { get; set; }

                public void Dispose()
                {
                    RefCounted<SemaphoreSlim> item;
                    lock (SemaphoreSlims)
                    {
                        item = SemaphoreSlims[Key];
                        --item.RefCount;
                        if (item.RefCount == 0)
                        {
                            // Removed only when no holder or waiter remains, so the next Lock for
                            // this key creates a fresh semaphore.
                            SemaphoreSlims.Remove(Key);
                        }
                    }
                    item.Value.Release();
                }
            }
        }

        public static void RunWithLock(Guid uid, Action body)
        {
            var locker = asyncDuplicateLock.Lock(uid.ToString());
            try
            {
                body();
            }
            finally
            {
                locker.Dispose();
            }
        }

        public static void RunWithLock(Guid[] uids, Action body)
        {
            // Sorting makes the key independent of array order, so {b, a} and {a, b} share a lock.
            // A one-element array yields the same string as uid.ToString(), so it contends with
            // the single-Guid overload. Arrays that only overlap, such as {a} and {a, b}, get
            // different keys and do not exclude each other.
            var locker = asyncDuplicateLock.Lock(string.Join("", uids.OrderBy(e => e)));
            try
            {
                body();
            }
            finally
            {
                locker.Dispose();
            }
        }
    }
}
