/*
 * Builds the agent's generic host, which is shared by the service and demo entry points. It sets
 * up a Serilog file logger, registers a SQLite-backed outbox context, singleton drivers and
 * support services, and a set of hosted background workers. It then makes sure the outbox database
 * schema exists and returns the host without starting it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZalmeVel.Outbox;
using ZalmeVel.Service.Cloud;
using ZalmeVel.Service.Diag;
using ZalmeVel.Service.Control;
using ZalmeVel.Service.Drivers;
using ZalmeVel.Service.Tap;
using ZalmeVel.Service.Workers;
using ZalmeVel.Service.Security;
using Serilog;

namespace ZalmeVel.Service;

/// <summary>Shared host builder (service + demo) so logging/outbox/DI wiring is identical.</summary>
public static class AgentHostFactory
{
    public static IHost Create(bool windowsService = false)
    {
        FolderGuard.Apply();
        Directory.CreateDirectory(AgentPaths.Logs);
        // Rolls a new file each day and caps each file at 1 GiB (1024³ bytes). It keeps 14 files,
        // and Microsoft and System sources log only Warning and above.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Warning)
            .WriteTo.File(Path.Combine(AgentPaths.Logs, "agent-.log"),
                rollingInterval: RollingInterval.Day, fileSizeLimitBytes: 1_073_741_824, retainedFileCountLimit: 14,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        var b = Host.CreateApplicationBuilder();
        // Under the Windows service manager, this ties the host lifetime to service start and stop
        // requests.
        if (windowsService) b.Services.AddWindowsService(o => o.ServiceName = "ZalmeVel");
        // Only Serilog receives the host's logging, and it reuses the global logger configured
        // above, so that configuration must come first.
        b.Logging.ClearProviders();
        b.Logging.AddSerilog(Log.Logger);

        // The context and its options are scoped, so singletons and workers must create a scope to
        // resolve it, as the schema step below does.
        b.Services.AddDbContext<OutboxContext>(o => o.UseSqlite("Data Source=" + AgentPaths.Db),
            ServiceLifetime.Scoped, ServiceLifetime.Scoped);

        b.Services.AddSingleton<TokenStore>();
        b.Services.AddSingleton<TalvaVioApiClient>();
        b.Services.AddSingleton<DriverRegistry>();
        b.Services.AddSingleton<ConnectionSnapshot>();
        b.Services.AddHttpClient();
        b.Services.AddSingleton<GenericAstmDriver>();
        b.Services.AddSingleton<SysmexXnDriver>();
        b.Services.AddSingleton<RocheCobasDriver>();
        b.Services.AddSingleton<AbbottArchitectDriver>();
        b.Services.AddSingleton<MindrayBcDriver>();
        b.Services.AddSingleton<TosohG8Driver>();
        b.Services.AddSingleton<AgentDiagnostics>();
        b.Services.AddSingleton<RawForwarder>();
        // Forwarding to the singleton means services that inject RawForwarder share the instance
        // the host starts. Registering the hosted service by type would create a second one.
        b.Services.AddHostedService(sp => sp.GetRequiredService<RawForwarder>());
        b.Services.AddSingleton<AnalyzerListenerSupervisor>();
        b.Services.AddHostedService(sp => sp.GetRequiredService<AnalyzerListenerSupervisor>());
        b.Services.AddSingleton<UpdateState>();
        b.Services.AddHostedService<UpdateWorker>();
        b.Services.AddHostedService<HeartbeatWorker>();
        b.Services.AddHostedService<OutboxFlushWorker>();
        b.Services.AddHostedService<StatusReporter>();
        b.Services.AddHostedService<FetchPollWorker>();
        b.Services.AddSingleton<DiagRequests>();
        b.Services.AddSingleton<DiagnosticsRunner>();
        b.Services.AddHostedService<DiagnosticsWorker>();
        b.Services.AddHostedService<ControlPipe>();
        b.Services.AddHostedService<ReconcileWorker>();
        b.Services.AddHostedService<VerifyWorker>();
        b.Services.AddHostedService<SupportBundleWorker>();

        var host = b.Build();
        // Runs before Run, so workers find the tables in place. The scope disposes the context
        // afterwards.
        using (var scope = host.Services.CreateScope())
            scope.ServiceProvider.GetRequiredService<OutboxContext>().Database.EnsureCreated();
        return host;
    }
}
