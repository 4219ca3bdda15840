/*
 * Counts, for each queue name, how many Hangfire servers with a heartbeat in roughly the last
 * minute listen on that queue. The constructor does all the work: it reads the "HANGFIRE"
 * connection string, queries the HangFire.Server table, deserializes each row's JSON Data into a
 * ServerModel and tallies its Queues into QueueCount. A blank connection string leaves the
 * dictionary empty. The counts are a snapshot taken at construction and are not refreshed
 * afterwards.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using NET.Extensions.Hangfire.Models;
using Newtonsoft.Json;

namespace NET.Extensions.Hangfire.SqlServer.Helpers
{
    internal class HangfireHelper : IHangfireHelper
    {
        /// <summary>
        /// Keys are queue names and values are numbers of servers; for example, two servers listing
        /// "default" and one listing "critical" give default = 2 and critical = 1.
        /// </summary>
        public Dictionary<string, int> QueueCount { get; set; } = new Dictionary<string, int>();

        public HangfireHelper(IConfiguration configuration)
        {
            var connectionString = configuration.GetConnectionString("HANGFIRE");

            var sqlBuilder = new SqlConnectionStringBuilder(connectionString);

            if (String.IsNullOrWhiteSpace(connectionString))
            {
                return;
            }

            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (var command = connection.CreateCommand())
                {
                    // If the schema has not been installed, the IF EXISTS guard returns no result
                    // set, so the read loop simply ends. DATEDIFF counts minute boundaries
                    // crossed: a heartbeat at 10:00:01 checked at 10:01:58 gives 1 and is kept,
                    // while one at 10:00:59 checked at 10:02:00 gives 2 and is dropped.
                    var sql = @"IF EXISTS(SELECT 1 FROM [INFORMATION_SCHEMA].[TABLES] WHERE [TABLE_SCHEMA] = 'HangFire' AND [TABLE_NAME] = 'Server')
                                            BEGIN
                                                SELECT [Data]
                                                FROM [HangFire].[Server]
                                                WHERE DATEDIFF(MINUTE, [LastHeartbeat], GETUTCDATE()) <= 1;
                                            END";

                    command.CommandText = sql;

                    command.Parameters.AddWithValue("@DatabaseName", sqlBuilder.InitialCatalog);

                    using (var sqlDataReader = command.ExecuteReader())
                    {
                        while (sqlDataReader.Read())
                        {
                            var data = sqlDataReader["Data"]?.ToString();

                            // A NULL column comes back as DBNull, whose ToString is empty, so
                            // servers without data are skipped instead of deserialized.
                            if (string.IsNullOrEmpty(data)) continue;

                            var model = JsonConvert.DeserializeObject<ServerModel>(data);

                            foreach (var queue in model.Queues)
                            {
                                // The first sighting of a queue starts its count at 1, and each
                                // later server listing it adds one.
                                if (QueueCount.ContainsKey(queue))
                                {
                                    QueueCount[queue]++;
                                }
                                else
                                {
                                    QueueCount.Add(queue, 1);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
