using Maps.Common.Services;
using Maps.Common.Services.Logging;
using System;

namespace Rendario.Applications.Perseus.ProcessingManager.Properties
{
    /// <summary>
    /// Thin wrappers over the logging service; every message is tagged with the Application
    /// originator.
    /// </summary>
    internal static class Log
    {
        // Logging service is not available for various usages, 
        // so attempt to acquire it whenever logging is used instead of just getting a static object instance.
        private static ILoggingService loggingService
        {
            get
            {
                // Looked up on every access, so a call made while no logging service is registered
                // depends on what GetService returns then.
                return MapsServices.GetService<ILoggingService>();
            }
        }

        public static void Info(string logMessage)
        {
            loggingService.LogInfo(logMessage, Originator.Application);
        }

        public static void Warning(string logMessage)
        {
            loggingService.LogWarning(logMessage, Originator.Application, null);
        }

        public static void Error(string logMessage, Exception exception = null)
        {
            loggingService.LogError(logMessage, Originator.Application, exception);
        }
    }
}
