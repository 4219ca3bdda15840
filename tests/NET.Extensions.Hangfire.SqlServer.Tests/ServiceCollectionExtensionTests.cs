using System;
using System.Collections.Generic;
using System.Linq;
using Hangfire;
using Hangfire.Server;
using Hangfire.SqlServer;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NET.Extensions.Hangfire.SqlServer;
using SqlServer;
using Xunit;

namespace NET.Extensions.Hangfire.Tests
{
    public class HangfireOption
    {
        public string ConnectionString { get; set; } = "";
    }

    /// <summary>
    /// Hangfire's configuration is static, so these tests stay in one class and run one by one.
    /// </summary>
    public class ServiceCollectionExtensionTests
    {
        private static readonly TdsServer server = new TdsServer(0);

        private static string ConnectionString(string database)
        {
            return $"Server=127.0.0.1,{server.Port};Database={database};User Id=sa;Password=test;Encrypt=False;ConnectRetryCount=0";
        }

        /// <summary>
        /// A back end's services: configuration, with ConnectionStrings:HANGFIRE when asked, and
        /// the options type holding the connection string.
        /// </summary>
        private static ServiceCollection Services(string connectionString, bool hangfireConnection = true)
        {
            var settings = new Dictionary<string, string?>();
            if (hangfireConnection)
            {
                settings["ConnectionStrings:HANGFIRE"] = connectionString;
            }
            var services = new ServiceCollection();
            services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
            services.Configure<HangfireOption>(o => o.ConnectionString = connectionString);
            return services;
        }

        /// <summary>
        /// Hangfire.Console may be set up once a process, so a single provider resolves JobStorage
        /// for all tests: the one registered on Jobs, with the login error that came before it.
        /// </summary>
        private static readonly Lazy<(int ErrorBefore, ServiceProvider Provider)> registration = new Lazy<(int, ServiceProvider)>(() =>
        {
            var connectionString = ConnectionString("Jobs");
            // This login is tried before the Jobs registration exists, so it fails, and the error
            // number is kept for the check against 4060.
            var errorBefore = Assert.Throws<SqlException>(() => Open(connectionString)).Number;
            return (errorBefore, Services(connectionString).AddSqlServerHangfire<HangfireOption>(o => o.ConnectionString).BuildServiceProvider());
        });

        private static IHangfireHelper Helper(IServiceProvider provider)
        {
            return provider.CreateScope().ServiceProvider.GetRequiredService<IHangfireHelper>();
        }

        private static void Open(string connectionString)
        {
            using (var connection = new SqlConnection(connectionString + ";Pooling=False"))
            {
                connection.Open();
            }
        }

        [Fact]
        public void Registration_CreatesDatabaseAndSqlServerStorage()
        {
            var (errorBefore, provider) = registration.Value;

            Assert.Equal(4060, errorBefore);
            // The registration has run inside registration.Value, so a login to Jobs now succeeds.
            Open(ConnectionString("Jobs"));
            Assert.IsType<SqlServerStorage>(provider.GetRequiredService<JobStorage>());
        }

        [Fact]
        public void LiveServers_GiveQueuesAndCounts()
        {
            var provider = registration.Value.Provider;
            using (var connection = provider.GetRequiredService<JobStorage>().GetConnection())
            {
                // Each announcement is stored as a server row holding its queues. Server one
                // listens on default and critical and server two on default only, which gives
                // default 2 and critical 1 below.
                connection.AnnounceServer("one", new ServerContext { WorkerCount = 1, Queues = new[] { "default", "critical" } });
                connection.AnnounceServer("two", new ServerContext { WorkerCount = 1, Queues = new[] { "default" } });
            }

            var helper = Helper(provider);

            // The joined lists are sorted before comparing, so the test does not depend on the
            // order GetQueue returns.
            Assert.Equal(new[] { "default", "default,critical" }, helper.GetQueue().Select(queue => string.Join(",", queue.Queues)).OrderBy(queues => queues));
            Assert.Equal(new Dictionary<string, int> { ["default"] = 2, ["critical"] = 1 }, helper.CountQueueWorker());
        }

        [Fact]
        public void WhitespaceConnectionString_LeavesServicesUntouched()
        {
            // A connection string of only spaces must make AddSqlServerHangfire add no services at
            // all, so the count before and after must match.
            var services = Services("  ");
            var count = services.Count;

            services.AddSqlServerHangfire<HangfireOption>(o => o.ConnectionString);

            Assert.Equal(count, services.Count);
            Assert.DoesNotContain(services, service => service.ServiceType == typeof(IHangfireHelper));
        }

        [Fact]
        public void GetQueue_BeforeSchema_IsEmpty()
        {
            var services = Services(ConnectionString("NoSchema")).AddSqlServerHangfire<HangfireOption>(o => o.ConnectionString);

            // No server is announced in NoSchema, so the live-server query has no rows to give.
            Assert.Empty(Helper(services.BuildServiceProvider()).GetQueue());
        }

        [Fact]
        public void GetQueue_WithoutHangfireConnectionString_ThrowsWhenEnumerated()
        {
            // Without ConnectionStrings:HANGFIRE in configuration, the failure comes only when the
            // result is enumerated by ToList, not when GetQueue is called.
            var services = Services(ConnectionString("NoHangfireConnection"), hangfireConnection: false).AddSqlServerHangfire<HangfireOption>(o => o.ConnectionString);
            var queues = Helper(services.BuildServiceProvider()).GetQueue();

            Assert.Equal("無法取得資料庫連線字串", Assert.Throws<Exception>(() => queues.ToList()).Message);
        }
    }
}
