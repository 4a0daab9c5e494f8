/*
 * Hosts a browser view that shows only league pages; the constructor checks the start address, and
 * browser setup waits until the window is first shown. Setup creates a separate browser profile
 * under the state root and turns off web messages, host objects, tools, autofill and permissions.
 * It also cancels downloads and keeps navigation inside league pages, handing user-initiated
 * outside links to GamesExternalLinks. OpenPage reuses an existing window: it navigates at once if
 * setup has finished, or leaves the new address for setup to load.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TelriLin.Windows;

internal sealed class GamesLeagueWindow : Form
{
    private readonly string _profileRoot;
    private readonly string _locale;
    private readonly WebView2 _view = new()
    {
        Dock = DockStyle.Fill
    };
    /// <summary>
    /// Not readonly because OpenPage can replace it before setup ends, and setup navigates to
    /// whatever value is stored here last.
    /// </summary>
    private string _destination;

    internal GamesLeagueWindow(string destination, string stateRoot, string locale)
    {
        if (!GamesLeagueLinks.IsEntryUri(destination))
        {
            throw new ArgumentException("destination");
        }

        _destination = destination;
        _profileRoot = Path.Combine(stateRoot, "WebView2-Games-League");
        _locale = locale;
        Text = "TelriLin";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new System.Drawing.Size(1100, 800);
        MinimumSize = new System.Drawing.Size(640, 480);
        AutoScaleMode = AutoScaleMode.Dpi;
        Controls.Add(_view);
        // Shown is raised only on first display, so setup runs once per window.
        async void start(object? _, EventArgs __) => await InitializeAsync();
        Shown += start;
    }

    internal void OpenPage(string destination)
    {
        if (!GamesLeagueLinks.IsEntryUri(destination))
        {
            return;
        }

        _destination = destination;
        // CoreWebView2 is null until setup completes; in that case InitializeAsync loads the
        // stored address instead.
        _view.CoreWebView2?.Navigate(destination);
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }

        Show();
        Activate();
    }

    private async System.Threading.Tasks.Task InitializeAsync()
    {
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(null, _profileRoot);
            // The window can be closed while the environment is being created, so setup stops
            // rather than touching a disposed control.
            if (IsDisposed)
            {
                return;
            }

            await _view.EnsureCoreWebView2Async(environment);
            if (IsDisposed)
            {
                return;
            }

            var core = _view.CoreWebView2;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.PermissionRequested += static (_, args) =>
            {
                args.State = CoreWebView2PermissionState.Deny;
                args.Handled = true;
            };
            core.DownloadStarting += static (_, args) => args.Cancel = true;
            // Uses the wider page check, so the rules and privacy pages and fragments load in
            // place, and every other address is cancelled.
            core.NavigationStarting += (_, args) =>
            {
                if (GamesLeagueLinks.IsPageUri(args.Uri))
                {
                    return;
                }

                args.Cancel = true;
                if (args.IsUserInitiated)
                {
                    GamesExternalLinks.TryOpen(args.Uri);
                }
            };
            core.NewWindowRequested += (_, args) =>
            {
                args.Handled = true;
                // Every popup is suppressed; only user-initiated ones are then redirected, league
                // pages into this view and the rest outward.
                if (!args.IsUserInitiated)
                {
                    return;
                }

                if (GamesLeagueLinks.IsPageUri(args.Uri))
                {
                    core.Navigate(args.Uri);
                    return;
                }

                GamesExternalLinks.TryOpen(args.Uri);
            };
            core.Navigate(_destination);
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or
            IOException or
            UnauthorizedAccessException or
            System.Runtime.InteropServices.COMException or
            WebView2RuntimeNotFoundException)
        {
            // A missing runtime gets its own localized message, any other listed failure gets a
            // general one, and then the window closes.
            if (IsDisposed)
            {
                return;
            }

            MessageBox.Show(
                this,
                GamesNativeLocalization.Text(
                    exception is WebView2RuntimeNotFoundException ? "startup.webViewRuntimeDetail" : "startup.webViewDetail",
                    locale: _locale),
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            Close();
        }
    }
}
