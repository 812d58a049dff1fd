using System.Windows;
using GarnoRel.Recorder.Core;

namespace GarnoRel.Recorder.UI;

internal sealed class App : Application
{
    private RecorderController? _controller;
    private TrayHost? _tray;
    private bool _exiting;

    // Closing the window only hides it to the tray, so the program ends only through Exit.
    [STAThread]
    private static int Main() => new App { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run();

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The verification modes run inside the dispatcher because --capture-smoke and --ui-smoke
        // open windows.
        if (await CommandLine.TryRunAsync(e.Args)) { Shutdown(Environment.ExitCode); return; }
        var startup = StartupContext.Resolve(e.Args);
        var controller = _controller = new RecorderController(startup.DesktopPath, startup.DataRoot);
        controller.SetDurationMinutes(startup.DurationMinutes);
        var window = new MainWindow(controller);
        _tray = new TrayHost(() => { if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal; window.Show(); window.Activate(); }, () => _ = controller.StopAndSaveAsync(), () => _ = ExitAsync());
        // Changed is raised from session threads; the tray icon belongs to this thread.
        controller.Changed += () => Dispatcher.InvokeAsync(() =>
        {
            var view = controller.View;
            _tray?.Update(view.State, view.State == "Recording");
        });
        window.Show();
        await controller.InitializeAsync();
        if (startup.SetupSensorsRequested) await controller.SetupSensorsAsync();
    }

    private async Task ExitAsync()
    {
        if (_exiting) return;
        _exiting = true;
        // A running recording is stopped and saved before the program ends.
        try { await _controller!.ShutdownAsync(); }
        finally { Shutdown(); }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        _tray = null;
        base.OnExit(e);
    }
}
