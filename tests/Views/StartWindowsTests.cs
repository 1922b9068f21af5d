/*
 * Runs the program's own App on Avalonia's headless platform and checks that its two start windows
 * open and show their views with the expected data contexts, without logging binding warnings or
 * errors. Each test points the global logger at a fresh sink, builds a window from the app's
 * service provider, and pumps the dispatcher and a render tick before inspecting the visual tree.
 * The main-window test first clicks the version button seven times, then walks every tab.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BMS.Desktop.UI.ViewModels;
using BMS.Desktop.UI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(BMS.Desktop.Tests.Views.HeadlessApp))]

namespace BMS.Desktop.Tests.Views;

/// <summary>The program's own App (and so its own service registrations) on the headless platform.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>Collects what Avalonia logs about bindings that fail.</summary>
internal sealed class BindingErrorSink : ILogSink
{
    public List<string> Errors { get; } = new();

    /// <summary>
    /// Only Warning level and above from the Binding area pass, and both Log overloads check this,
    /// so no other message reaches Errors.
    /// </summary>
    public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
        Log(level, area, source, messageTemplate, Array.Empty<object?>());

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
    {
        if (!IsEnabled(level, area))
            return;
        // Fills the {Name} holes of the template in order.
        var i = 0;
        // Each {…} placeholder takes the next property value in order, and any beyond the supplied
        // values stay as written; for example, "Bad {Path} on {Type}" with one value "X" gives
        // "Bad X on {Type}".
        var text = System.Text.RegularExpressions.Regex.Replace(messageTemplate, @"\{[^}]+\}",
            m => i < propertyValues.Length ? $"{propertyValues[i++]}" : m.Value);
        Errors.Add($"{text} ({source})");
    }
}

public class StartWindowsTests
{
    private static IServiceProvider Services => ((App)Application.Current!).Services!;

    /// <summary>
    /// Logger.Sink is global static state, so each test installs its own sink to start from an
    /// empty list.
    /// </summary>
    private static BindingErrorSink Listen()
    {
        var sink = new BindingErrorSink();
        Logger.Sink = sink;
        return sink;
    }

    /// <summary>
    /// Runs queued UI jobs, forces one render tick so layout and templates apply, then runs the
    /// jobs that tick queued.
    /// </summary>
    private static void Settle()
    {
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void Main_window_opens_and_every_tab_shows_its_view_without_binding_errors()
    {
        var sink = Listen();
        var vm = Services.GetRequiredService<MainViewModel>();
        var window = new MainWindow(Services.GetRequiredService<ILoggerFactory>().CreateLogger<MainWindow>()) { DataContext = vm };
        window.Show();
        Settle();

        // Seven clicks on the version unlock the hidden service tabs.
        var versionButton = window.GetVisualDescendants().OfType<Button>().Single(b => b.Command == vm.AppVersionClickCommand);
        // The headless MouseDown and MouseUp calls take window coordinates, so the button's centre
        // is translated from its own space into the window's.
        var centre = versionButton.TranslatePoint(new Point(versionButton.Bounds.Width / 2, versionButton.Bounds.Height / 2), window)!.Value;
        for (var i = 0; i < 7; i++)
        {
            window.MouseDown(centre, MouseButton.Left);
            window.MouseUp(centre, MouseButton.Left);
        }
        Assert.True(vm.Tabs.Single(t => t.Title == "Debug Info").IsVisible);
        Assert.True(vm.Tabs.Single(t => t.Title == "Config").IsVisible);

        // Both controls are matched by reference to the view model's objects, so Single fails
        // unless exactly one matches.
        var tabs = window.GetVisualDescendants().OfType<ListBox>().Single(l => ReferenceEquals(l.ItemsSource, vm.Tabs));
        var content = window.GetVisualDescendants().OfType<ContentControl>().Single(c => ReferenceEquals(c.Content, vm.CurrentView));
        foreach (var tab in vm.Tabs)
        {
            tabs.SelectedItem = tab;
            Settle();
            // Setting SelectedItem on the ListBox must reach SelectedTab through its binding, and
            // the presented child must be a UserControl bound to that tab's own view model.
            Assert.Same(tab, vm.SelectedTab);
            var view = Assert.IsAssignableFrom<UserControl>(content.Presenter?.Child);
            Assert.Same(tab.ViewModel, view.DataContext);
        }

        window.Close();
        // The message lists each distinct logged error once, so a failure shows what went wrong.
        Assert.True(sink.Errors.Count == 0, string.Join(Environment.NewLine, sink.Errors.Distinct()));
    }

    [AvaloniaFact]
    public void Provisioning_window_opens_with_its_view_without_binding_errors()
    {
        var sink = Listen();
        var shell = Services.GetRequiredService<UuidProvisioningShellViewModel>();
        var window = new UuidProvisioningWindow(Services.GetRequiredService<ILoggerFactory>().CreateLogger<UuidProvisioningWindow>()) { DataContext = shell };
        window.Show();
        Settle();

        // Single requires exactly one UuidProvisioningView in the window's visual tree.
        var view = window.GetVisualDescendants().OfType<UuidProvisioningView>().Single();
        Assert.Same(shell.UuidProvisioningViewModel, view.DataContext);

        window.Close();
        Assert.True(sink.Errors.Count == 0, string.Join(Environment.NewLine, sink.Errors.Distinct()));
    }
}
