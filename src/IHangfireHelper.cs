using System.Collections.Generic;
using NET.Extensions.Hangfire.Models;

namespace NET.Extensions.Hangfire
{
    /// <summary>
    /// Reads the queues of the live Hangfire servers.
    /// </summary>
    public interface IHangfireHelper
    {
        /// <summary>
        /// Counts, per queue name, the live servers that listen on it.
        /// </summary>
        Dictionary<string, int> CountQueueWorker();

        /// <summary>
        /// The queue data of each server with a heartbeat in the last minute.
        /// </summary>
        IEnumerable<QueueModel> GetQueue();
    }
}
