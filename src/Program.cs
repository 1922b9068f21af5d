/*
 * Entry point: runs Velopack's startup handling, reads the UUID provisioning switch from the
 * arguments, then starts the Avalonia desktop app.
 */
using System;
using System.Linq;
using Avalonia;
using Velopack;

namespace BMS.Desktop;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();

        // The argument must match exactly; the flag is set before the app is built, so it is
        // already in place when App starts.
        App.IsUuidProvisioningMode = args.Contains("--uuid-provisioning");

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTextWriter(Console.Error);
}
