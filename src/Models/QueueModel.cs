using System.Collections.Generic;

namespace NET.Extensions.Hangfire.Models
{
    /// <summary>
    /// The queues in a Hangfire server's stored Data JSON.
    /// </summary>
    public class QueueModel
    {
        public List<string> Queues { get; set; } = new List<string>();
    }
}
