using log4net;

namespace Slingshot.HighAvailabilityMessaging.LoggingUtilities
{
    /// <summary>
    /// Writes one debug line for a function call: its name and its arguments as given, e.g.
    /// "RabbitMQHTTPManagementClient.CreateUser(dev1, ********, False)". Callers mask passwords.
    /// </summary>
    public static class FunctionLogger
    {
        public static void Log(ILog log, string functionName, params object[] args)
        {
            log.DebugFormat("{0}({1})", functionName, string.Join(", ", args));
        }
    }
}
