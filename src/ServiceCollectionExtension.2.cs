/*
 * Registers Hangfire with SQL Server storage and creates the target database first if it is
 * missing. The caller's options type is resolved from a temporary provider, and a delegate picks
 * the connection string from it. A blank string returns the collection with nothing registered.
 * Otherwise the method connects to master, creates the database named by Initial Catalog when
 * absent, and then configures Hangfire with the original connection string. It also registers the
 * queue-counting helper.
 */
using System;
using Hangfire;
using Hangfire.Console;
using Hangfire.PerformContextAccessor;
using Hangfire.SqlServer;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using NET.Extensions.Hangfire.SqlServer.Helpers;

namespace NET.Extensions.Hangfire.SqlServer
{
    public static class ServiceCollectionExtension
    {
        /// <summary>
        /// 添加 SQL Server Hangfire 相依性服務
        /// </summary>
        /// <typeparam name="THangfireOption"></typeparam>
        /// <param name="services"></param>
        /// <param name="getConnectionString">連線字串</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static IServiceCollection AddSqlServerHangfire<THangfireOption>(this IServiceCollection services, Func<THangfireOption, string?> getConnectionString) where THangfireOption : class, new()
        {
            // The options are read now, at registration time, so they must already be configured
            // on the collection before this call.
            var option = services.BuildServiceProvider().GetRequiredService<IOptions<THangfireOption>>().Value;

            if (option == null)
            {
                throw new Exception("無法取得選項");
            }

            var connectionString = getConnectionString(option);

            if (String.IsNullOrWhiteSpace(connectionString))
            {
                return services;
            }

            var sqlConnection = new SqlConnectionStringBuilder(connectionString);

            var databaseName = sqlConnection.InitialCatalog;

            // The target database may not exist yet, so the check runs from master; databaseName
            // keeps the original catalog for the query.
            sqlConnection.InitialCatalog = "master";

            using (var connection = new SqlConnection(sqlConnection.ConnectionString))
            {
                connection.Open();

                // 使用 SQL 查詢檢查資料庫是否存在
                using (var checkDatabaseCommand = connection.CreateCommand())
                {
                    // CREATE DATABASE cannot take a variable, so the name is passed as a parameter
                    // and spliced in with QUOTENAME; a name such as My Db becomes [My Db].
                    var checkDatabaseSql = @"DECLARE @SQL NVARCHAR(MAX);
                                        IF NOT EXISTS (SELECT * FROM sys.databases WHERE name = @DatabaseName)
                                        BEGIN
                                            SET @SQL = N'CREATE DATABASE ' + QUOTENAME(@DatabaseName);
                                            EXEC(@SQL);
                                        END";

                    checkDatabaseCommand.CommandText = checkDatabaseSql;
                    checkDatabaseCommand.Parameters.AddWithValue("@DatabaseName", databaseName);

                    checkDatabaseCommand.ExecuteNonQuery();
                }
            }

            services.AddHangfire(option =>
            {
                option.SetDataCompatibilityLevel(CompatibilityLevel.Version_180)
                .UseSimpleAssemblyNameTypeSerializer()
                .UseRecommendedSerializerSettings()
                .UseSqlServerStorage(connectionString)
                .UsePerformContextAccessorFilter()
                .UseConsole();
            });

            // Because the helper is scoped, each scope builds a new instance, and every instance
            // runs its own query against the Server table.
            services.AddScoped<IHangfireHelper, HangfireHelper>();

            return services;
        }

    }
}
