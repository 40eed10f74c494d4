/*
 * Builds the Helper's settings window and runs it through two injected services: a local command
 * client for status, printers, label setup, test printing and live printing, and an account pairer
 * for sign-in. Most action handlers await one call and show a failed result code, or a caught I/O,
 * data or access exception, as a warning box through Friendly. They then call RefreshAsync, which
 * reads the Helper's state back into the controls and decides which of Test Print and Enable is
 * usable. The loading and reload flags stop refreshes from overlapping, and pendingTestJobId
 * carries the test job id from a refresh to EnableAsync.
 */
using System.Text.Json;
using IxnoLia.PrintService;

namespace IxnoLia.PrintHelper;

internal sealed class HelperControlForm : Form
{
    private readonly IHelperTrayLocalClient client;
    private readonly IHelperTrayAccountPairer account;
    /// <summary>
    /// Set while RefreshAsync is running, so a second call knows to defer instead of interleaving
    /// its control updates.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Set when a refresh is asked for during another one, so the running refresh repeats once
    /// after it finishes.
    /// </summary>
    private bool reload;
    /// <summary>
    /// Copied from the setup status on each refresh, and needed by EnableAsync, which returns at
    /// once while it is null.
    /// </summary>
    private string? pendingTestJobId;

    private readonly ComboBox printer = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly ComboBox stock = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    /// <summary>
    /// The Minimum and Maximum of dpi, width and height match the range checks in RefreshAsync,
    /// which skip saved values outside them.
    /// </summary>
    private readonly NumericUpDown dpi = new() { Minimum = 100, Maximum = 1200, Value = 203, Dock = DockStyle.Fill };
    private readonly NumericUpDown width = new() { Minimum = 10m, Maximum = 300m, DecimalPlaces = 1, Increment = 0.1m, Value = 50.8m, Dock = DockStyle.Fill };
    private readonly NumericUpDown height = new() { Minimum = 10m, Maximum = 300m, DecimalPlaces = 1, Increment = 0.1m, Value = 25.4m, Dock = DockStyle.Fill };
    private readonly CheckBox landscape = new() { Text = "Landscape", AutoSize = true };
    private readonly Label accountStatus = ValueLabel();
    private readonly Label printerStatus = ValueLabel();
    private readonly Label templateStatus = ValueLabel();
    private readonly Label liveStatus = ValueLabel();
    private readonly Label diagnosticStatus = ValueLabel();
    private readonly ListBox recent = new() { Dock = DockStyle.Fill, Height = 120 };
    private readonly Button save = new() { Text = "Save printer and label", AutoSize = true };
    private readonly Button test = new() { Text = "Test Print", AutoSize = true };
    private readonly Button enable = new() { Text = "Enable Live Printing", AutoSize = true };

    /// <summary>Initializes the Helper surface from the local command channel and account pairer.</summary>
    public HelperControlForm(IHelperTrayLocalClient client, IHelperTrayAccountPairer account)
    {
        this.client = client;
        this.account = account;
        Text = "IxnoLia Print Helper";
        MinimumSize = new Size(680, 600);
        Size = new Size(760, 680);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;

        // Catalog templates come first, and a custom entry with the id "system-basic-v1" goes
        // last; ApplySelectedStock treats that id as the one whose size can be edited.
        foreach (var template in SystemTemplateCatalog.All)
        {
            stock.Items.Add(new TemplateItem(template));
        }

        stock.Items.Add(new TemplateItem(new SystemTemplateDefinition(
            "system-basic-v1", "Custom / existing size", 50, 30, false)));
        // Fires on user choices and also when RefreshAsync sets SelectedItem, so loading saved
        // setup first copies the template's own geometry into the size controls.
        stock.SelectedIndexChanged += (_, _) => ApplySelectedStock();

        // These lambdas return Task, so they bind to the Func<Task> overload of Button, while
        // CopyDiagnostics returns void and binds to the Action overload.
        var signIn = Button("Sign In", async () => await SignInAsync());
        var signOut = Button("Sign Out", async () => await SignOutAsync());
        var refresh = Button("Refresh", async () => await RefreshAsync());
        var syncLabels = Button("Sync Labels / Templates", async () => await SyncAsync());
        var reprint = Button("Reprint Last", async () => await ReprintAsync());
        save.Click += async (_, _) => await SaveAsync();
        test.Click += async (_, _) => await TestAsync();
        enable.Click += async (_, _) => await EnableAsync();

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new(18), ColumnCount = 1, RowCount = 1 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.Controls.Add(Heading("IxnoLia Print Helper"));
        layout.Controls.Add(new Label
        {
            Text = "The Helper owns your account, printer, label, templates, queue, and printing. " +
                   "The Chrome extension only submits Whatnot events.",
            AutoSize = true,
            MaximumSize = new(690, 0),
            Margin = new(0, 0, 0, 14),
        });

        // Each Section stacks its field rows above its row of action buttons, and sections stack
        // top to bottom in the scrolling single-column layout.
        layout.Controls.Add(Section("ACCOUNT", Rows(("Status", accountStatus)), Flow(signIn, signOut)));
        layout.Controls.Add(Section("PRINTER", Rows(("Selected / availability", printerStatus), ("Windows printer", printer)), Flow(refresh)));
        layout.Controls.Add(Section("LABEL", Rows(("Stock / template", stock), ("Width (mm)", width), ("Height (mm)", height), ("DPI", dpi), ("Orientation", landscape), ("Template status", templateStatus)), Flow(save, syncLabels)));
        layout.Controls.Add(Section("LIVE PRINTING", Rows(("Readiness", liveStatus)), Flow(test, enable)));
        layout.Controls.Add(Section("RECENT EVENTS", recent, Flow(reprint)));
        layout.Controls.Add(Section("DIAGNOSTICS", Rows(("Current status", diagnosticStatus)), Flow(Button("Copy Diagnostics", CopyDiagnostics))));
        Controls.Add(layout);

        // The first load waits until the window is shown, so the value labels read "Checking…"
        // until the Helper answers.
        Shown += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // A call that arrives mid-refresh only marks reload, and the running refresh replays once
        // at its end.
        if (loading) { reload = true; return; }
        loading = true;
        UseWaitCursor = true;
        try
        {
            // The three queries run one after another; if any throws a caught exception, the
            // controls after that point keep their old values and only the diagnostic line
            // changes.
            var status = await client.GetStatusAsync();
            var setup = await client.GetSetupStatusAsync();
            var printers = await client.ListPrintersAsync();
            accountStatus.Text = status.Account;
            printer.BeginUpdate();
            printer.Items.Clear();
            foreach (var item in printers.Printers) printer.Items.Add(new PrinterItem(item));
            printer.EndUpdate();
            // The printer the command channel reports as selected wins, and the saved setup name
            // is the fallback; with no match, FirstOrDefault gives null and no printer is
            // selected.
            var selected = printers.Selected ?? setup?.PrinterName;
            printer.SelectedItem = printer.Items.Cast<PrinterItem>().FirstOrDefault(item => item.Value.Name == selected);
            if (setup is not null)
            {
                printerStatus.Text = setup.PrinterConfigured
                    ? $"{setup.PrinterName} — {(setup.PrinterAvailable ? "Available" : "Unavailable")}"
                    : "Setup required";
                // This must run before the size fields are restored, because changing the stock
                // raises ApplySelectedStock, which overwrites width, height and landscape with the
                // template's values.
                stock.SelectedItem = stock.Items.Cast<TemplateItem>().FirstOrDefault(item => item.Value.Id == setup.TemplateId);
                // NumericUpDown throws when Value is set outside Minimum to Maximum, so saved
                // values out of range are skipped and the control keeps its current value.
                if (setup.Dpi is { } savedDpi && savedDpi is >= 100 and <= 1200)
                {
                    dpi.Value = savedDpi;
                }

                if (setup.WidthMm is { } savedWidth && savedWidth is >= 10m and <= 300m)
                {
                    width.Value = savedWidth;
                }

                if (setup.HeightMm is { } savedHeight && savedHeight is >= 10m and <= 300m)
                {
                    height.Value = savedHeight;
                }

                landscape.Checked = setup.Landscape;
                templateStatus.Text = setup.TemplateConfigured ? $"{setup.TemplateId} — Ready" : "Template configuration required";
                pendingTestJobId = setup.PendingTestJobId;
                // When not ready, the text comes from the first of SafeReason, Reason and State
                // that is not null, passed through Friendly.
                liveStatus.Text = status.ReadyForLiveEvents
                    ? "Ready"
                    : Friendly(status.SafeReason ?? setup.Reason ?? setup.State);
                // Enable needs both the confirmation state and a known test job id, since
                // EnableAsync sends that id.
                enable.Enabled = setup.State == "test_confirmation_required" && pendingTestJobId is not null;
                // Test Print stays disabled while a test is pending or uncertain, so a second test
                // cannot be queued before the first is resolved.
                test.Enabled = setup.PrinterAvailable
                    && setup.TemplateConfigured
                    && setup.State is not ("test_print_pending" or "test_print_uncertain");
            }
            else
            {
                // Without setup status the form shows the plain status strings and leaves the
                // Enabled state of Test Print and Enable as it was.
                printerStatus.Text = status.Printer ?? "Setup required";
                templateStatus.Text = status.Template ?? "Template configuration required";
                liveStatus.Text = status.StateLabel;
            }

            diagnosticStatus.Text = $"Helper {status.Version} · {status.SafeReason ?? "No errors"}";
            var jobs = await client.RecentJobsAsync();
            recent.Items.Clear();
            // Only jobs whose Purpose is "live" or begins with "reprint:" are listed, so test jobs
            // are left out; missing fields show as "—", for example "#— · — · — · " followed by
            // the state.
            foreach (var job in jobs.Where(job => job.Purpose == "live" || job.Purpose.StartsWith("reprint:", StringComparison.Ordinal)))
            {
                recent.Items.Add($"#{job.EventNumber?.ToString() ?? "—"} · {job.BuyerUsername ?? "—"} · {job.ItemTitle ?? "—"} · {job.State}");
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            diagnosticStatus.Text = "Helper is installed but its health check failed.";
        }
        finally
        {
            UseWaitCursor = false;
            loading = false;
        }
        // An action that finished during this refresh asked for another, so the form shows its result.
        if (reload) { reload = false; await RefreshAsync(); }
    }

    private async Task SaveAsync()
    {
        // Both lists can be empty or unselected after a failed refresh, so saving stops here with
        // a warning.
        if (printer.SelectedItem is not PrinterItem selectedPrinter || stock.SelectedItem is not TemplateItem selectedStock)
        {
            Warn("Choose a Windows printer and label stock.");
            return;
        }

        // The geometry is read from the controls as they stand, so for catalog stock it holds the
        // template's size copied by ApplySelectedStock, and the DPI is converted to an int.
        var geometry = new PrintGeometry(width.Value, height.Value, decimal.ToInt32(dpi.Value), landscape.Checked);
        try
        {
            // The printer is configured first, and the template is sent only if that succeeds;
            // either way the form refreshes to show what the Helper accepted.
            var result = await client.ConfigurePrinterAsync(selectedPrinter.Value.Name, geometry);
            if (!result.Ok) { Warn(Friendly(result.Code)); return; }
            result = await client.ConfigureTemplateAsync(selectedStock.Value.Id);
            if (!result.Ok) Warn(Friendly(result.Code));
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Warn(Friendly("helper_unavailable"));
        }
        await RefreshAsync();
    }

    private async Task TestAsync()
    {
        try
        {
            var result = await client.PrintTestAsync();
            if (!result.Ok)
            {
                Warn(Friendly(result.Code));
            }
            else
            {
                // A successful test only means the job was queued, so the user is asked to check
                // the printed label before Enable becomes the next step.
                MessageBox.Show(
                    this,
                    "The test label was durably queued by the Helper. Check the physical result before enabling live printing.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Warn(Friendly("helper_unavailable"));
        }

        await RefreshAsync();
    }

    private async Task EnableAsync()
    {
        // The id comes from the last refresh; without one there is no test to confirm, so nothing
        // is sent.
        if (pendingTestJobId is null) return;
        var confirmed = MessageBox.Show(
            this,
            "Did the test label print correctly?",
            Text,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question) == DialogResult.Yes;
        if (!confirmed) return;
        try
        {
            // The confirmed test job's id goes to the Helper with the enable request.
            var result = await client.EnableLivePrintingAsync(pendingTestJobId);
            if (!result.Ok) Warn(Friendly(result.Code));
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Warn(Friendly("helper_unavailable"));
        }
        await RefreshAsync();
    }

    private async Task SignInAsync()
    {
        try
        {
            var result = await account.PairAsync();
            // Pairing failures use their own message mapping instead of Friendly.
            if (!result.Ok) Warn(HelperTrayPairingUx.SafeMessage(result));
        }
        catch (Exception exception) when (HelperTrayPairingUx.IsRecoverableFailure(exception))
        {
            Warn("Sign in could not be completed. Check your internet connection and try again.");
        }

        await RefreshAsync();
    }

    private async Task SignOutAsync()
    {
        try
        {
            var result = await account.UnpairAsync();
            if (!result.Ok) Warn(Friendly(result.Code));
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Warn(Friendly("helper_unavailable"));
        }
        await RefreshAsync();
    }

    private async Task SyncAsync()
    {
        try
        {
            var result = await client.SyncLabelsAsync();
            if (!result.Ok) Warn(Friendly(result.Code));
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Warn(Friendly("helper_unavailable"));
        }
        await RefreshAsync();
    }

    private async Task ReprintAsync()
    {
        // Asks for confirmation because reprinting produces another physical label for the most
        // recent live event.
        var confirmed = MessageBox.Show(
            this,
            "Reprint the most recent live event?",
            Text,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question) == DialogResult.Yes;
        if (!confirmed) return;
        try
        {
            var result = await client.ReprintLastAsync();
            if (!result.Ok) Warn(Friendly(result.Code));
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Warn(Friendly("helper_unavailable"));
        }
        await RefreshAsync();
    }

    private void ApplySelectedStock()
    {
        if (stock.SelectedItem is not TemplateItem template) return;
        // Only the custom entry lets the user edit width, height and orientation; catalog stock
        // disables them and loads the template's fixed geometry.
        var custom = template.Value.Id == "system-basic-v1";
        width.Enabled = height.Enabled = landscape.Enabled = custom;
        if (!custom)
        {
            width.Value = template.Value.WidthMm;
            height.Value = template.Value.HeightMm;
            landscape.Checked = template.Value.Landscape;
        }
    }

    /// <summary>
    /// Bound through the Action overload of Button, so it runs as async void and does not trigger a
    /// refresh afterwards.
    /// </summary>
    private async void CopyDiagnostics()
    {
        try
        {
            Clipboard.SetText(HelperTrayDiagnostics.From(await client.GetStatusAsync()).ToString());
            diagnosticStatus.Text = "Safe diagnostics copied.";
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException
            or System.Runtime.InteropServices.ExternalException)
        {
            diagnosticStatus.Text = "Safe diagnostics could not be copied.";
        }
    }

    private void Warn(string message)
        => MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>
    /// Known codes map to fixed sentences and any other code is shown in parentheses, so
    /// "helper_unavailable", which has no case here, becomes "The action could not be completed
    /// (helper_unavailable).".
    /// </summary>
    private static string Friendly(string code) => code switch
    {
        "printer_required" => "Printer setup is required.",
        "printer_unavailable" or "printer_missing" or "printer_offline" => "The configured printer is currently unavailable.",
        "template_required" or "template_stock_mismatch" => "Choose a template that matches the configured label stock.",
        "test_print_pending" => "The test print is still being processed.",
        "test_print_uncertain" => "Windows may have received the test print. Check print history before retrying.",
        "pairing_required" => "Account sign-in is required.",
        "entitlement_denied" => "The signed-in account is not entitled to live printing.",
        _ => $"The action could not be completed ({code}).",
    };

    private static Label ValueLabel() => new() { Text = "Checking…", AutoSize = true, Dock = DockStyle.Fill };
    private static Label Heading(string text) => new()
    {
        Text = text,
        Font = new Font((SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont).FontFamily, 18, FontStyle.Bold),
        AutoSize = true,
        Margin = new(0, 0, 0, 8),
    };

    private static Button Button(string text, Action action)
    { var result = new Button { Text = text, AutoSize = true }; result.Click += (_, _) => action(); return result; }
    private static Button Button(string text, Func<Task> action)
    { var result = new Button { Text = text, AutoSize = true }; result.Click += async (_, _) => await action(); return result; }

    private static FlowLayoutPanel Flow(params Control[] controls)
    { var panel = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill }; panel.Controls.AddRange(controls); return panel; }

    /// <summary>
    /// The panel fills cells left to right, so adding a label and then its control for each row
    /// puts them side by side, with labels in a fixed 170-pixel column and controls taking the rest
    /// of the width.
    /// </summary>
    private static TableLayoutPanel Rows(params (string Label, Control Control)[] rows)
    {
        var layout = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 2 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var row in rows)
        {
            layout.Controls.Add(new Label { Text = row.Label, AutoSize = true, Margin = new(3, 7, 3, 3) });
            layout.Controls.Add(row.Control);
        }
        return layout;
    }

    private static GroupBox Section(string text, Control content, Control actions)
    {
        var layout = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 1 };
        layout.Controls.Add(content);
        layout.Controls.Add(actions);
        var group = new GroupBox { Text = text, AutoSize = true, Dock = DockStyle.Top, Padding = new(10), Margin = new(0, 0, 0, 10) };
        group.Controls.Add(layout);
        return group;
    }

    /// <summary>
    /// ComboBox shows items through ToString, so each printer appears as its name followed by its
    /// availability in parentheses.
    /// </summary>
    private sealed record PrinterItem(HelperTrayPrinter Value)
    { public override string ToString() => $"{Value.Name} ({Value.Availability})"; }
    /// <summary>
    /// A template appears as its display name and size, for example the custom entry's "Custom /
    /// existing size — 50 × 30 mm".
    /// </summary>
    private sealed record TemplateItem(SystemTemplateDefinition Value)
    { public override string ToString() => $"{Value.DisplayName} — {Value.WidthMm} × {Value.HeightMm} mm"; }
}
