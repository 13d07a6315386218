// Stand-in for the maker's configuration library Lleap.Common.Configs, which this machine lacks:
// only what the trend editor calls. Build<T> gives the shared timeouts with their default values.
using System;

namespace Lleap.Common.Configs
{
    public class ConfigStore
    {
        public ConfigStore(object source, object overrides)
        {
        }

        public T Build<T>() where T : class
        {
            if (typeof(T) == typeof(SharedConfigurations.ITimeouts))
                return (T)(object)new SharedConfigurations.Timeouts();
            throw new NotSupportedException(typeof(T).FullName);
        }
    }

    public static class SharedConfigurations
    {
        public interface ITimeouts
        {
            int WebRequestTimeoutMs { get; }
        }

        internal class Timeouts : ITimeouts
        {
            public int WebRequestTimeoutMs
            {
                get { return 5000; }
            }
        }
    }
}
