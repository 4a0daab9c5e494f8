using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace TelriLin.Windows;

internal static class Program
{
    private const string LeagueEntry = "https://syrivio.games/league/";
    private static readonly TimeSpan ServiceWait = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan DrainWait = TimeSpan.FromSeconds(5);

    [STAThread]
    private static int Main(string[] arguments)
    {
        if (arguments is ["meta-tool-select"])
        {
            return GamesMetaToolSelection.Run(arguments);
        }
        // The local service runs device signer operations as child processes of its own.
        if (arguments.Length > 0 && !arguments[0].StartsWith("--", StringComparison.Ordinal))
        {
            return GamesDeviceKeyService.Run(arguments);
        }

        GamesRestartRequest.WaitForInstaller(arguments);
        var attempt = GamesRestartRequest.Attempt(arguments);
        var parent = GamesRestartRequest.Parent(arguments, Environment.ProcessId);
        if (parent is int parentId)
        {
            WaitForParent(parentId, GamesRestartRequest.ParentStart(arguments));
        }

        ApplicationConfiguration.Initialize();
        var stateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelriLin");
        var journal = new GamesStartupJournal(stateRoot, attempt, parent);
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var diagnostics = new GamesStartupDiagnostics
        {
            ServiceProgress = phase =>
            {
                journal.ServicePhase(phase);
                if (phase == "Ready") ready.TrySetResult();
            },
            HelperFailureObserved = journal.HelperFailed,
            RuntimeFailureObserved = journal.RuntimeFailed
        };
        void stage(GamesStartupStage value)
        {
            diagnostics.Stage(value);
            journal.Stage(value);
        }

        Process? service = null;
        Task? drain = null;
        try
        {
            stage(GamesStartupStage.ServiceFiles);
            var servicePath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath!)!, "runtime", "telrilin-service.exe");
            using var serviceFile = new FileStream(servicePath, FileMode.Open, FileAccess.Read, FileShare.Read);

            stage(GamesStartupStage.ServiceProcess);
            var port = FreeLoopbackPort();
            var session = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            var start = new ProcessStartInfo(servicePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
                ArgumentList = { "--port", port.ToString(System.Globalization.CultureInfo.InvariantCulture), "--session", session }
            };
            service = Process.Start(start) ?? throw new InvalidOperationException("The local service did not start.");
            drain = diagnostics.DrainAsync(service.StandardError);
            journal.ServiceStarted(service);

            stage(GamesStartupStage.ServiceReady);
            var signal = Task.WaitAny([ready.Task, service.WaitForExitAsync()], ServiceWait);
            if (signal == 1)
            {
                throw new GamesStartupException(GamesStartupReason.PrematureExit, "The local service exited before it was ready.");
            }
            if (signal < 0)
            {
                throw new TimeoutException("The local service was not ready in time.");
            }
            using var client = GamesServiceControl.CreateClient();
            var serviceUri = new Uri(FormattableString.Invariant($"http://127.0.0.1:{port}/"));
            if (!Send(client, serviceUri, session, shutdown: false))
            {
                throw new GamesStartupException(GamesStartupReason.ResponseRejected, "The local service rejected the session.");
            }

            stage(GamesStartupStage.WebView);
            using (var window = new GamesLeagueWindow(LeagueEntry, stateRoot, GamesNativeLocalization.CurrentLocale))
            {
                window.Shown += (_, _) => stage(GamesStartupStage.Ready);
                // The state the window last had on screen, so a minimized window keeps its maximized flag.
                var visibleState = FormWindowState.Normal;
                window.Resize += (_, _) => visibleState = window.WindowState == FormWindowState.Minimized ? visibleState : window.WindowState;
                window.FormClosed += (_, _) => GamesWindowGeometry.Save(window, stateRoot, visibleState);
                Application.Run(window);
            }

            Send(client, serviceUri, session, shutdown: true);
            service.WaitForExit();
            return 0;
        }
        catch (Exception error)
        {
            // A service that exited may still be writing its reason; a process it started can hold
            // the stream open, so the wait is bounded. WaitAny does not throw for a failed drain.
            if (drain is not null && service is { HasExited: true }) Task.WaitAny([drain], DrainWait);
            var failure = diagnostics.Failure(error, service is { HasExited: true } ? service.ExitCode : null);
            journal.Failure(failure);
            // A service still running after a failed start has nobody left to shut it down.
            if (service is { HasExited: false }) service.Kill(entireProcessTree: true);
            if (GamesRestartRequest.CanRetryInitialFileAccess(attempt, failure.Code, error))
            {
                using var current = Process.GetCurrentProcess();
                Process.Start(
                    Environment.ProcessPath!,
                    GamesRestartRequest.Arguments(Environment.ProcessId, current.StartTime.ToFileTimeUtc(), attempt + 1))?.Dispose();
            }
            else
            {
                MessageBox.Show(
                    GamesNativeLocalization.Text(failure.MessageKey) + "\n\n" + failure.Display,
                    GamesNativeLocalization.Text("startup.title"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            return 1;
        }
    }

    /// <summary>
    /// Waits only when the running process with that id is the parent that started this one.
    /// </summary>
    private static void WaitForParent(int processId, long? parentStart)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            if (process.StartTime.ToFileTimeUtc() == parentStart)
            {
                process.WaitForExit();
            }
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException) { }
    }

    private static int FreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally
        {
            listener.Stop();
        }
    }

    private static bool Send(HttpClient client, Uri service, string session, bool shutdown)
    {
        using var cancellation = new CancellationTokenSource(ServiceWait);
        var status = GamesServiceControl.SendAsync(client, service, session, shutdown, cancellation.Token).GetAwaiter().GetResult();
        return (int)status is >= 200 and <= 299;
    }
}
