/*
 * Checks MemoryCacheManader: GetOrAdd calls the factory only on a miss, and a null result is not
 * stored. Values removed, replaced or cleared are disposed when they are disposable. Resource
 * records whether Dispose ran.
 */
using System;
using netExtensionLib.net4.Cache;
using Xunit;

namespace netExtensionLib.Cache.Tests
{
    public class MemoryCacheManaderTests
    {
        class Resource : IDisposable
        {
            public bool Disposed;
            public void Dispose() => Disposed = true;
        }

        static readonly TimeSpan Hour = TimeSpan.FromHours(1);

        [Fact]
        public void GetOrAddRunsTheFactoryOnlyOnAMissAndNeverStoresNull()
        {
            using (var cache = new MemoryCacheManader())
            {
                int calls = 0;
                Assert.Equal("v", cache.GetOrAddGetClass("k", Hour, false, () => { calls++; return "v"; }));
                Assert.Equal("v", cache.GetOrAddGetClass("k", Hour, false, () => { calls++; return "w"; }));
                Assert.Equal(1, calls);

                // The null result is returned but not cached, so the next Get still finds nothing.
                Assert.Null(cache.GetOrAddGetClass<string>("n", Hour, false, () => null));
                Assert.Null(cache.Get("n"));
                Assert.Equal(0, cache.GetOrAddGet<int>("k", Hour, false, () => 5)); // wrong cast: default
                // The async variant awaits the factory and yields its value.
                Assert.Equal("a", cache.GetOrAddGetAsync("x", Hour, false, async () => "a").Result);
            }
        }

        [Fact]
        public void RemovedReplacedAndClearedValuesAreDisposed()
        {
            using (var cache = new MemoryCacheManader())
            {
                var removed = new Resource();
                var replaced = new Resource();
                var cleared = new Resource();
                cache.Set("a", Hour, removed);
                cache.Set("b", Hour, replaced);
                Assert.Same(removed, cache.Get("a"));

                cache.RemoveItem("a");
                // Removing a key that is absent does not throw.
                cache.RemoveItem("none");
                // Overwriting "b" disposes the value it held before.
                cache.Set("b", Hour, cleared);
                Assert.Null(cache.Get("a"));
                Assert.True(removed.Disposed);
                Assert.True(replaced.Disposed);
                Assert.False(cleared.Disposed);

                cache.Clear();
                Assert.True(cleared.Disposed);
                Assert.Null(cache.Get("b"));
                // After Clear the cache stays usable, and it accepts values that are not
                // disposable.
                cache.Set("c", Hour, 1);
                Assert.Equal(1, cache.Get("c"));
            }
        }
    }
}
