/*
 * Runs the agent host as a Windows service, logging fatal failures.
 */
using ZalmeVel.Service;
using Serilog;

try
{
    AgentHostFactory.Create(windowsService: true).Run();
}
catch (Exception ex)
{
    Log.Fatal(ex, "ZalmeVel terminated unexpectedly");
}
finally
{
    Log.CloseAndFlush();
}
