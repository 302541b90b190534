/*
 * Runs install or uninstall when the first argument asks for it and then exits; otherwise it hosts
 * the license worker and pipe server as a Windows service sharing one LicenseState.
 */
using DorroNix.Service;

if (args.Length > 0)
{
    switch (args[0])
    {
        case "--install":
            AutoStart.Install();
            return;
        case "--uninstall":
            AutoStart.Uninstall();
            return;
    }
}

var builder = Host.CreateApplicationBuilder(args);

builder.Services.AddWindowsService(options => options.ServiceName = "DorroNixService");
builder.Services.AddSingleton<LicenseState>();
builder.Services.AddHostedService<Worker>();
builder.Services.AddHostedService<PipeServer>();

await builder.Build().RunAsync();
