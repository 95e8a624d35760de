// Stand-in for Awesome.Iiko.Cache (the maker's library, not served): the plug-in binds a cache
// but never resolves it, so only the builder chain and the interface are here.
using System;
using Serilog;

namespace Awesome.Iiko.Cache
{
    public interface ICache<T>
    {
    }

    public class CacheBuilder
    {
        public CacheBuilder SetFolderPath(string folderPath) => this;

        public CacheBuilder SetRegionName(string regionName) => this;

        public CacheBuilder SetLogger(ILogger logger) => this;

        public CacheBuilder SetCleanInterval(TimeSpan interval) => this;

        public ICache<T> GetCache<T>() => new Cache<T>();

        private class Cache<T> : ICache<T>
        {
        }
    }
}
