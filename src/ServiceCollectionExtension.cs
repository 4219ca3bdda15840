/*
 * Registers Hangfire with SQL Server storage for a caller-chosen options type. It resolves the
 * bound options, gets a connection string from them through the supplied delegate, and makes sure
 * the target database exists by connecting to master. It then configures Hangfire and registers
 * the queue helper. The database step runs synchronously during registration, so the server must
 * be reachable at that point.
 */
using System;
using Hangfire;
using Hangfire.Console;
using Hangfire.PerformContextAccessor;
using Hangfire.SqlServer;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace NET.Extensions.Hangfire.SqlServer
{
    public static class ServiceCollectionExtension
    {
        public static IServiceCollection AddSqlServerHangfire<THangfireOption>(this IServiceCollection services, Func<THangfireOption, string> getConnectionString)
            where THangfireOption : class, new()
        {
            // 嘗試取得 THangfireOption
            THangfireOption? option = services.BuildServiceProvider().GetRequiredService<IOptions<THangfireOption>>().Value ?? throw new Exception("無法取得選項");
            
            // 嘗試取得資料庫連線字串
            string? connectionString = getConnectionString(option);
            // An empty or whitespace connection string returns the collection untouched, so
            // neither Hangfire nor the helper is registered.
            if (string.IsNullOrWhiteSpace(connectionString)) return services;
            
            // 先建立資料庫
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
            // 記下資料庫的名稱
            var databaseName = builder.InitialCatalog;
            
            // 連到 master
            builder.InitialCatalog = "master";
            // The target database may not exist yet, so this connection keeps the same server and
            // credentials but uses master as its catalog. For example, a string with Initial
            // Catalog=Jobs opens against master, and Jobs is created there.
            using (SqlConnection connection = new SqlConnection(builder.ConnectionString))
            {
                connection.Open();

                using (SqlCommand command = connection.CreateCommand())
                {
                    // 建立 Hangfire 的資料庫(如果不存在的話)
                    var sql = @"DECLARE @SQL NVARCHAR(MAX);
                                        IF NOT EXISTS (SELECT * FROM sys.databases WHERE name = @DatabaseName)
                                        BEGIN
                                            SET @SQL = N'CREATE DATABASE ' + QUOTENAME(@DatabaseName);
                                            EXEC(@SQL);
                                        END";
                    
                    command.CommandText = sql;
                    // The name is passed as a parameter, and QUOTENAME brackets it inside the
                    // dynamic CREATE DATABASE text.
                    command.Parameters.AddWithValue("@DatabaseName", databaseName);
                    
                    command.ExecuteNonQuery();
                }
            }

            // 註冊 Hangfire 服務
            services.AddHangfire(option =>
            {
                // Storage uses the caller's original connection string, which still points at the
                // recorded database rather than master.
                option.SetDataCompatibilityLevel(CompatibilityLevel.Version_180)
                       .UseSimpleAssemblyNameTypeSerializer()
                       .UseRecommendedSerializerSettings()
                       .UseSqlServerStorage(connectionString)
                       .UsePerformContextAccessorFilter()
                       .UseConsole()
                       ;
            });
            
            // 註冊 Hangfire 協助類別
            services.AddScoped<IHangfireHelper, Helpers.HangfireHelper>();
            
            return services;
        }
    } 
}
