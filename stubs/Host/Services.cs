// Stand-in for the host application's service locator and logging interface: only the members
// that the plug-in, the example and the tests use.
using System;
using System.Collections.Concurrent;

namespace Maps.Common.Services
{
    public static class MapsServices
    {
        private static readonly ConcurrentDictionary<Type, object> services = new ConcurrentDictionary<Type, object>();

        public static void RegisterService<T>(T service)
        {
            services[typeof(T)] = service;
        }

        /// <summary>
        /// The service registered for T, or null when none is.
        /// </summary>
        public static T GetService<T>() where T : class
        {
            return services.TryGetValue(typeof(T), out object service) ? (T)service : null;
        }
    }
}

namespace Maps.Common.Services.Logging
{
    public enum Originator
    {
        Application
    }

    public interface ILoggingService
    {
        void LogInfo(string message, Originator originator);

        void LogWarning(string message, Originator originator, Exception exception);

        void LogError(string message, Originator originator, Exception exception);
    }
}
