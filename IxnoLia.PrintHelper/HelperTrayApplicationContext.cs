/*
 * Runs the print helper's tray icon and context menu on the Windows Forms UI thread. It polls the
 * helper through the local client and shows the result as menu text, visibility and enabled state.
 * A timer drives TickAsync, which stores the latest HelperTrayStatus in the shared status field.
 * ApplyStatus then redraws the status-dependent items from that field plus the pairing and syncing
 * flags. Menu actions go through HelperTrayActions or the account pairer and then refresh status.
 * When the runtime host's resident task completes, the icon is hidden and the message loop ends.
 */
using System.Diagnostics;
using IxnoLia.PrintService;

namespace IxnoLia.PrintHelper;

/// <summary>
/// Ends its message loop through ExitThread, called from TickAsync once the host's resident task
/// has completed.
/// </summary>
internal sealed class HelperTrayApplicationContext : ApplicationContext
{
    private readonly HelperTrayRuntimeHost host;
    private readonly IHelperTrayLocalClient client;
    private readonly HelperTrayActions actions;
    private readonly IHelperTrayAccountPairer accountPairer;
    private readonly NotifyIcon notifyIcon;
    private readonly System.Windows.Forms.Timer timer;
    private readonly ToolStripMenuItem statusItem;
    private readonly ToolStripMenuItem versionItem;
    private readonly ToolStripMenuItem accountItem;
    private readonly ToolStripMenuItem pairAccountItem;
    private readonly ToolStripMenuItem signOutAccountItem;
    private readonly ToolStripMenuItem printerItem;
    private readonly ToolStripMenuItem templateItem;
    private readonly ToolStripMenuItem labelsItem;
    private readonly ToolStripMenuItem syncLabelsItem;
    private readonly ToolStripMenuItem helperUpdateItem;
    private readonly ToolStripMenuItem installUpdateItem;
    private readonly ToolStripMenuItem printTestItem;
    /// <summary>
    /// Set while a status poll is in flight so overlapping timer ticks are dropped; the Tick
    /// handler awaits, and the timer keeps firing during the await.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// Re-entry guard for sign-in; ApplyStatus also reads it to disable the sign-in item and change
    /// its text.
    /// </summary>
    private bool pairing;
    /// <summary>
    /// Re-entry guard for label sync; ApplyStatus shows "Syncing…" while it is set.
    /// </summary>
    private bool syncingLabels;
    /// <summary>
    /// One-shot flag so only the first successful poll decides whether to open the control form.
    /// </summary>
    private bool initialSurfaceConsidered;
    /// <summary>
    /// Null when no form is open; the FormClosed handler clears it.
    /// </summary>
    private HelperControlForm? controlForm;
    /// <summary>
    /// Placeholder status that ApplyStatus and StopAsync see until the first successful poll
    /// replaces it.
    /// </summary>
    private HelperTrayStatus status = HelperTrayStatus.Offline("starting");

    public HelperTrayApplicationContext(HelperTrayRuntimeHost host, IHelperTrayLocalClient client,
        IHelperTrayAccountPairer accountPairer)
    {
        this.host = host;
        this.client = client;
        this.accountPairer = accountPairer;
        this.actions = new HelperTrayActions(client, accountPairer);
        // The status line is clickable and opens diagnostics, unlike the disabled information
        // items below.
        this.statusItem = new ToolStripMenuItem("IxnoLia Live — Starting…", null, async (_, _) => await ShowDiagnosticsAsync());
        this.versionItem = InformationItem("Helper version: Checking…");
        this.accountItem = InformationItem("Account: Checking…");
        this.pairAccountItem = new ToolStripMenuItem("Sign in...", null, async (_, _) => await PairAccountAsync());
        this.signOutAccountItem = new ToolStripMenuItem("Sign out", null, async (_, _) => await SignOutAccountAsync());
        this.printerItem = InformationItem("Printer: Checking…");
        this.templateItem = InformationItem("Label: Checking…");
        this.labelsItem = InformationItem("Labels: Syncing…");
        this.syncLabelsItem = new ToolStripMenuItem("Sync Labels Now", null, async (_, _) => await SyncLabelsAsync());
        this.helperUpdateItem = InformationItem("Helper: Update status pending");
        this.installUpdateItem = new ToolStripMenuItem("Install Update", null, async (_, _) => await InstallUpdateAsync());
        this.printTestItem = new ToolStripMenuItem("Print Test Label", null, async (_, _) => await PrintTestAsync());
        ContextMenuStrip menu = new();
        // The menu order is fixed here; ApplyStatus only changes text, visibility and enabled
        // state.
        menu.Items.AddRange(
        [
            new ToolStripMenuItem("Open IxnoLia Helper", null, (_, _) => ShowControlSurface()),
            statusItem,
            versionItem,
            accountItem,
            pairAccountItem,
            signOutAccountItem,
            printerItem,
            templateItem,
            labelsItem,
            syncLabelsItem,
            helperUpdateItem,
            installUpdateItem,
            new ToolStripSeparator(),
            printTestItem,
            new ToolStripSeparator(),
            new ToolStripMenuItem("Open Label Designer", null, (_, _) => OpenUrl("https://labels.example/label-studio.html")),
            new ToolStripMenuItem("Manage Account", null, (_, _) => OpenUrl("https://labels.example/account.html")),
            new ToolStripSeparator(),
            new ToolStripMenuItem("Diagnostics / Support", null, async (_, _) => await ShowDiagnosticsAsync()),
            new ToolStripMenuItem("Restart Helper", null, async (_, _) => await StopAsync(restart: true)),
            new ToolStripSeparator(),
            new ToolStripMenuItem("Exit IxnoLia Helper", null, async (_, _) => await StopAsync(restart: false))
        ]);
        this.notifyIcon = new NotifyIcon
        {
            Icon = LoadBrandIcon(),
            Text = "IxnoLia Print Helper",
            ContextMenuStrip = menu,
            Visible = true
        };
        this.notifyIcon.DoubleClick += (_, _) => ShowControlSurface();
        // The first tick fires after 250 ms so status appears quickly. TickAsync raises the
        // interval to 5000 ms only after a successful poll, so a helper that is unreachable from
        // the start keeps being polled every 250 ms.
        this.timer = new System.Windows.Forms.Timer { Interval = 250, Enabled = true };
        this.timer.Tick += async (_, _) => await TickAsync();
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is stopped first so no tick runs against the disposed icon, and the icon is
        // hidden so it leaves the notification area. The menu strip and icon built in the
        // constructor are disposed here.
        if (disposing)
        {
            this.timer.Stop();
            this.timer.Dispose();
            this.notifyIcon.Visible = false;
            this.notifyIcon.ContextMenuStrip?.Dispose();
            this.notifyIcon.Icon?.Dispose();
            this.notifyIcon.Dispose();
        }

        base.Dispose(disposing);
    }

    private static ToolStripMenuItem InformationItem(string text)
    {
        return new ToolStripMenuItem(text)
        {
            Enabled = false
        };
    }

    /// <summary>
    /// Loads the embedded .ico resource and throws InvalidDataException if it is absent. It returns
    /// a clone so the icon outlives the disposed stream and source icon.
    /// </summary>
    private static Icon LoadBrandIcon()
    {
        using Stream stream = typeof(HelperTrayApplicationContext).Assembly.GetManifestResourceStream(
            "IxnoLia.PrintHelper.Assets.ixnolia-tray.ico")
            ?? throw new InvalidDataException("tray_icon_resource_missing");
        using Icon icon = new(stream);
        return (Icon)icon.Clone();
    }

    private async Task TickAsync()
    {
        // Completion in any state, including faulted or canceled, hides the tray and ends
        // Application.Run, after which Main awaits the host's completion.
        if (this.host.ResidentTask.IsCompleted)
        {
            this.notifyIcon.Visible = false;
            ExitThread();
            return;
        }

        if (this.refreshing)
        {
            return;
        }

        this.refreshing = true;
        try
        {
            this.status = await this.client.GetStatusAsync();
            ApplyStatus();
            // Failed polls never set this flag, so the decision waits for the first status
            // actually read. A helper that is not Ready at that point opens the control form
            // unprompted.
            if (!this.initialSurfaceConsidered)
            {
                this.initialSurfaceConsidered = true;
                if (this.status.State != HelperTrayState.Ready)
                {
                    ShowControlSurface();
                }
            }

            this.timer.Interval = 5000;
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            this.status = HelperTrayStatus.Offline("helper_unavailable");
            ApplyStatus();
        }
        finally
        {
            this.refreshing = false;
        }
    }

    /// <summary>
    /// Rebuilds all status-dependent menu state from the status field and the pairing and
    /// syncingLabels flags. Callers set those flags before calling this method.
    /// </summary>
    private void ApplyStatus()
    {
        this.statusItem.Text = "IxnoLia Live — " + this.status.StateLabel;
        this.versionItem.Text = "Helper version: " + this.status.Version;
        this.accountItem.Text = "Account: " + this.status.Account;
        this.pairAccountItem.Visible = HelperTrayPairingUx.ShowPairingAction(this.status);
        // Sign out is offered only when pairing is not required and setup is complete.
        this.signOutAccountItem.Visible = !this.status.PairingRequired && this.status.State != HelperTrayState.SetupRequired;
        this.pairAccountItem.Enabled = !this.pairing;
        this.pairAccountItem.Text = this.pairing ? "Signing in with browser..." : "Sign in...";
        this.printerItem.Text = "Printer: " + (this.status.Printer ?? "Not configured");
        this.templateItem.Text = "Label: " + (this.status.Template ?? "Not configured");
        // Passes the local clock so the label-sync UX can word the status relative to the current
        // time.
        this.labelsItem.Text = this.syncingLabels ? "Labels: Syncing…" : HelperTrayLabelSyncUx.StatusText(this.status, DateTimeOffset.Now);
        this.syncLabelsItem.Enabled = HelperTrayLabelSyncUx.CanSync(this.status, this.syncingLabels);
        this.helperUpdateItem.Text = HelperTrayUpdateUx.StatusText(this.status);
        this.installUpdateItem.Visible = HelperTrayUpdateUx.ShowInstall(this.status);
        this.installUpdateItem.Text = HelperTrayUpdateUx.InstallText(this.status);
        // PrintTestAsync repeats this rule when it re-enables the item, so the two must stay in
        // step.
        this.printTestItem.Enabled = this.status.State != HelperTrayState.SetupRequired && this.status.Printer is not null;
        this.notifyIcon.Text = "IxnoLia Live — " + this.status.StateLabel;
    }

    private async Task PrintTestAsync()
    {
        // Disabled during the await so a second click cannot queue another test label. The finally
        // block recomputes the state after a refresh.
        this.printTestItem.Enabled = false;
        try
        {
            HelperTrayCommandResult result = await this.actions.PrintTestAsync();
            MessageBox.Show(result.Ok ? "The test label was queued for printing." :
                "The test label could not be printed. (" + result.Code + ")",
                "IxnoLia Print Helper",
                MessageBoxButtons.OK,
                result.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        finally
        {
            await TryRefreshNowAsync();
            this.printTestItem.Enabled = this.status.State != HelperTrayState.SetupRequired && this.status.Printer is not null;
        }
    }

    private async Task PairAccountAsync()
    {
        // Returns early if a sign-in is already running. ApplyStatus is called before the await so
        // the item shows "Signing in with browser..." and is disabled for the whole browser flow.
        if (this.pairing)
        {
            return;
        }

        this.pairing = true;
        ApplyStatus();
        try
        {
            HelperTrayPairingOutcome outcome = await this.actions.PairAccountAsync();
            // The outcome carries a refreshed status, so no separate poll is needed on this path.
            this.status = outcome.RefreshedStatus;
            ApplyStatus();
            MessageBox.Show(HelperTrayPairingUx.SafeMessage(outcome.Result),
                "IxnoLia Print Helper",
                MessageBoxButtons.OK,
                outcome.Result.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch (Exception exception) when (HelperTrayPairingUx.IsRecoverableFailure(exception))
        {
            await TryRefreshNowAsync();
            MessageBox.Show("Pairing could not be completed. Check your internet connection and try again.",
                "IxnoLia Print Helper",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        finally
        {
            this.pairing = false;
            ApplyStatus();
        }
    }

    private async Task SignOutAccountAsync()
    {
        try
        {
            HelperAccountResult result = await this.accountPairer.UnpairAsync();
            // Any result that is not OK is reported with the protected-show wording, whatever its
            // code.
            if (!result.Ok)
            {
                MessageBox.Show("Sign out could not be completed while a protected show is active.",
                    "IxnoLia Print Helper",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            MessageBox.Show("Sign out could not be completed. Try again.",
                "IxnoLia Print Helper",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        // Runs after success and after the handled failures, so the menu reflects the new account
        // state.
        await TryRefreshNowAsync();
    }

    private void ShowControlSurface()
    {
        // Keeps a single control form; a new one is created only when none exists or the previous
        // one was disposed.
        if (this.controlForm is null || this.controlForm.IsDisposed)
        {
            this.controlForm = new HelperControlForm(this.client, this.accountPairer);
            this.controlForm.FormClosed += (_, _) => this.controlForm = null;
            this.controlForm.Show();
            return;
        }

        if (this.controlForm.WindowState == FormWindowState.Minimized)
        {
            this.controlForm.WindowState = FormWindowState.Normal;
        }

        this.controlForm.Activate();
    }

    private async Task SyncLabelsAsync()
    {
        // Sync is ignored while one is already running or while a protected show is active.
        if (this.syncingLabels || this.status.ActiveProtectedShow)
        {
            return;
        }

        this.syncingLabels = true;
        ApplyStatus();
        try
        {
            HelperTrayLabelSyncOutcome outcome = await this.actions.SyncLabelsAsync();
            this.status = outcome.RefreshedStatus;
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Security.SecurityException
                or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException
                or TaskCanceledException)
        {
            // The with-expression keeps the other status fields and marks only the label sync as
            // failed, so ApplyStatus shows the failure.
            this.status = this.status with { LabelSyncState = "failed" };
        }
        finally
        {
            this.syncingLabels = false;
            ApplyStatus();
        }
    }
    private async Task InstallUpdateAsync()
    {
        this.installUpdateItem.Enabled = false;
        try
        {
            HelperTrayCommandResult result = await this.actions.InstallUpdateAsync();
            if (!result.Ok)
            {
                MessageBox.Show("The verified Helper update could not be started. Your current Helper remains available.",
                    "IxnoLia Print Helper", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // An OK result with this code means the install was accepted but postponed; other OK
            // codes show no message.
            if (result.Code == "update_deferred")
            {
                MessageBox.Show("The verified Helper update will install after the protected show ends.",
                    "IxnoLia Print Helper", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        finally
        {
            // Also runs on the early return after a failure. The item is re-enabled
            // unconditionally, while its visibility stays with ApplyStatus.
            await TryRefreshNowAsync();
            this.installUpdateItem.Enabled = true;
        }
    }
    private async Task ShowDiagnosticsAsync()
    {
        // Shows the diagnostics result's ToString; failures here are not caught.
        var support = await this.actions.DiagnosticsAsync();
        MessageBox.Show(support.ToString(), "IxnoLia Print Helper", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async Task StopAsync(bool restart)
    {
        // Refreshes first so the host decides on current status. If the refresh fails, the host
        // sees the offline status instead.
        await TryRefreshNowAsync();
        HelperTrayStopDecision decision = this.host.RequestStop(this.status, restart);
        // When the host allows the stop, nothing more is done here.
        if (decision.Allowed)
        {
            return;
        }

        MessageBox.Show(
            decision.Code == "active_show_protected"
                ? "A protected live show is active. Finish the show before " + (restart ? "restarting" : "exiting") + " the Helper. Printing will remain available."
                : "The Helper status could not be verified. To protect live printing, the Helper will remain running.",
            "IxnoLia Print Helper",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Exceptions propagate to the caller; TryRefreshNowAsync is the wrapper that handles them.
    /// </summary>
    private async Task RefreshNowAsync()
    {
        this.status = await this.client.GetStatusAsync();
        ApplyStatus();
    }

    /// <summary>
    /// Maps the same exception set as TickAsync to an offline status. It does not check the
    /// refreshing flag, so it can run alongside a tick.
    /// </summary>
    private async Task TryRefreshNowAsync()
    {
        try
        {
            await RefreshNowAsync();
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or UnauthorizedAccessException
            or System.Security.SecurityException)
        {
            this.status = HelperTrayStatus.Offline("helper_unavailable");
            ApplyStatus();
        }
    }

    /// <summary>
    /// Launcher failures are reported to the user instead of escaping from the menu click handler.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try
        {
            new ShellHelperUrlLauncher().Open(url);
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            MessageBox.Show("Windows could not open the requested IxnoLia page.", "IxnoLia Print Helper", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
