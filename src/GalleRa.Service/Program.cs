using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace GalleRa.Service;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    internal static IHost Build(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        // A Windows service when the service manager starts it; a plain console program elsewhere.
        builder.Services.AddWindowsService(o => o.ServiceName = "GalleRa");
        builder.Services.AddSingleton<UpdateManager>();
        builder.Services.AddSingleton<TunnelManager>();
        builder.Services.AddHostedService<UpdateRelaunchService>();
        builder.Services.AddHostedService<PipeServer>();
        return builder.Build();
    }
}
