using JalnoRia.Service;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

await Host.CreateDefaultBuilder(args)
    .UseWindowsService(options => options.ServiceName = "JalnoRiaCorpService")
    .ConfigureServices((context, services) => services
        .AddSingleton(new VpnServiceController(
            EnginePath(context.Configuration, "SingBoxPath", "sing-box"),
            EnginePath(context.Configuration, "OpenVpnPath", "openvpn")))
        .AddHostedService<ServicePipeServer>())
    .Build()
    .RunAsync();

static string EnginePath(IConfiguration configuration, string key, string name)
    => configuration["Engines:" + key]
       ?? Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? name + ".exe" : name);
