// Stand-in for the maker's Melmedex.Monitoring.Core client of the monitoring server: no server is
// reached; a published message is written to the log.
using System;
using System.Threading.Tasks;
using Melmedex.HPC.LogUtilities;

namespace Melmedex.Monitoring.Core
{
    public class Monitor : IDisposable
    {
        public static Monitor Instance { get; } = new Monitor();

        public static Task InstancePublishGlobalMessageAsync(string topic, Exception exception)
        {
            return Instance.PublishGlobalMessageAsync(topic, exception);
        }

        private Task PublishGlobalMessageAsync(string topic, Exception exception)
        {
            LogService.Info("Monitor published on {0}: {1}", topic, exception.Message);
            return Task.CompletedTask;
        }

        // The stand-in holds no connection to release.
        public void Dispose()
        {
        }
    }
}
