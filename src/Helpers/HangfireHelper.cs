/*
 * Reads the Hangfire servers that reported a heartbeat within the last minute and counts, per
 * queue name, how many of them list that queue. GetQueue streams each server's stored JSON as a
 * QueueModel, and CountQueueWorker flattens and groups their queue lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using NET.Extensions.Hangfire.Models;


namespace NET.Extensions.Hangfire.SqlServer.Helpers
{
    internal class HangfireHelper : IHangfireHelper
    {
        private readonly IConfiguration configuration;

        public HangfireHelper(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        /// <summary>
        /// Each listed queue name adds one. For example, servers with [default, critical] and
        /// [default] give default=2 and critical=1. ToDictionary enumerates everything, so the
        /// connection opens and closes within this call.
        /// </summary>
        public  Dictionary<string, int> CountQueueWorker()
        {
            return GetQueue().SelectMany(queue => queue.Queues)
                              .GroupBy(queue => queue)
                              .ToDictionary(queue => queue.Key, queue => queue.Count())
                              ;

        }

        public IEnumerable<QueueModel> GetQueue()
        {
            // The HANGFIRE connection string comes from configuration, separate from the one given
            // at registration, and a missing entry throws. Because this method is an iterator, the
            // throw only happens once enumeration starts.
            var connectionString = configuration.GetConnectionString("HANGFIRE") ?? throw new Exception("無法取得資料庫連線字串");

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (SqlCommand command = connection.CreateCommand())
                {
                    // The existence check stops the query from failing before Hangfire has created
                    // its schema. In that case no rows come back and the sequence is empty.
                    command.CommandText = @"IF EXISTS(SELECT 1 FROM [INFORMATION_SCHEMA].[TABLES] WHERE [TABLE_SCHEMA] = 'HangFire' AND [TABLE_NAME] = 'Server')
                                            BEGIN
                                                SELECT [Data]
                                                FROM [HangFire].[Server]
                                                WHERE DATEDIFF(MINUTE, [LastHeartbeat], GETUTCDATE()) <= 1;
                                            END";

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // 反序列化 Data 屬性
                            string? data = reader["Data"]?.ToString();
                            if (!string.IsNullOrEmpty(data))
                            {
                                yield return JsonConvert.DeserializeObject<QueueModel>(data);
                            }
                        }
                    }
                }
            }
        }
    }
}
