/*
 * Starts one Hangfire server for each argument, with that argument's comma-separated queues, on
 * the SQL Server in appsettings.json, then prints the live servers' queues and each queue's count.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Hangfire;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NET.Extensions.Hangfire;
using NET.Extensions.Hangfire.SqlServer;

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
builder.Services.Configure<HangfireOption>(builder.Configuration.GetSection("Hangfire"));
builder.Services.AddSqlServerHangfire<HangfireOption>(o => o.ConnectionString);
foreach (var queues in args)
{
    builder.Services.AddHangfireServer(o => o.Queues = queues.Split(','));
}

using (var host = builder.Build())
{
    await host.StartAsync();
    using (var scope = host.Services.CreateScope())
    {
        var helper = scope.ServiceProvider.GetRequiredService<IHangfireHelper>();
        // The servers announce themselves in the background once the host has started.
        for (var i = 0; i < 100 && helper.GetQueue().Count() < args.Length; i++)
        {
            await Task.Delay(100);
        }
        foreach (var queue in helper.GetQueue())
        {
            Console.WriteLine($"server: {string.Join(", ", queue.Queues)}");
        }
        foreach (var count in helper.CountQueueWorker())
        {
            Console.WriteLine($"{count.Key} {count.Value}");
        }
    }
    await host.StopAsync();
}

class HangfireOption
{
    public string ConnectionString { get; set; } = "";
}
