/*
 * Stand-in for the Hangfire.PerformContextAccessor package, which no registry here serves. It holds
 * only what the library calls: UsePerformContextAccessorFilter, which adds a server filter that
 * keeps the running job's PerformContext while the job performs.
 */
using System.Threading;
using Hangfire.Server;

namespace Hangfire.PerformContextAccessor
{
    public static class GlobalConfigurationExtensions
    {
        public static IGlobalConfiguration UsePerformContextAccessorFilter(this IGlobalConfiguration configuration)
        {
            return configuration.UseFilter(new PerformContextAccessorFilter());
        }
    }

    /// <summary>
    /// Holds the PerformContext of the job that runs on the current flow.
    /// </summary>
    public class PerformContextAccessorFilter : IServerFilter
    {
        private static readonly AsyncLocal<PerformContext?> current = new AsyncLocal<PerformContext?>();

        public void OnPerforming(PerformingContext context)
        {
            current.Value = context;
        }

        public void OnPerformed(PerformedContext context)
        {
            current.Value = null;
        }
    }
}
