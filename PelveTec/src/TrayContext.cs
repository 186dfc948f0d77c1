/*
 * Runs the agent's tray icon: it builds the menu, loads settings, and then either starts the
 * background runner (when the settings say the agent is paired) or queues the pairing dialog.
 * Start runs the runner on the thread pool. Runner events come back to the UI thread through
 * _ui.Post, so menu text and balloons are only changed there. _settings is shared state: it is
 * reloaded after pairing and cleared on revoke or unpair. Restart, unpair and quit all cancel the
 * current run through _cts.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelveTec.Core.Api;
using PelveTec.Core.Protocol;
using PelveTec.Core.Runner;
using PelveTec.Core.Signing;
using PelveTec.Core.Storage;

namespace PelveTec;

/// <summary>Ikona w zasobniku: menu, menu szybkiego dostępu w Welvefen, start agenta.</summary>
public sealed class TrayContext : ApplicationContext
{
    private readonly SettingsStore _store;
    private AgentSettings _settings;
    /// <summary>
    /// Captured at construction. If no context is current yet, a new
    /// WindowsFormsSynchronizationContext is used so posts still reach the UI thread.
    /// </summary>
    private readonly SynchronizationContext _ui;
    /// <summary>
    /// Null until the first Start. Each Start cancels and replaces it, and Unpair and Quit cancel
    /// it.
    /// </summary>
    private CancellationTokenSource? _cts;

    private readonly NotifyIcon _tray = new();
    private readonly ToolStripMenuItem _statusItem = new("Łączenie…") { Enabled = false };
    private readonly ToolStripMenuItem _autostart = new("Uruchamiaj z Windows") { CheckOnClick = true };

    public TrayContext(SettingsStore store)
    {
        _store = store;
        _settings = store.Load();
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

        var menu = new ContextMenuStrip();
        menu.Items.Add(new ToolStripMenuItem("PelveTec " + AgentVersion.Current) { Enabled = false });
        menu.Items.Add(_statusItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Otwórz Welvefen", null, (_, _) => OpenApp());
        menu.Items.Add("Połącz z firmą…", null, (_, _) => ShowPair());

        // This runs before the handler below is attached, so the initial sync does not save
        // settings.
        _autostart.Checked = Autostart.IsEnabled();
        // Later code that changes Checked (the constructor's paired branch and ShowPair) also
        // fires this handler when the value differs, which writes settings again.
        _autostart.CheckedChanged += (_, _) =>
        {
            Autostart.Set(_autostart.Checked);
            _settings.Autostart = _autostart.Checked;
            _store.Save(_settings);
        };
        menu.Items.Add(_autostart);
        menu.Items.Add("Odłącz od firmy", null, (_, _) => Unpair());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Zamknij", null, (_, _) => Quit());

        _tray.Icon = IconFactory.Create(16);
        _tray.Text = "PelveTec";
        _tray.ContextMenuStrip = menu;
        _tray.Visible = true;
        _tray.DoubleClick += (_, _) => OpenApp();

        if (_settings.IsPaired)
        {
            // Re-enables autostart when the settings ask for it but Autostart reports it as off.
            if (_settings.Autostart && !Autostart.IsEnabled()) Autostart.Set(true);
            _autostart.Checked = Autostart.IsEnabled();
            Start();
        }
        else
        {
            SetStatus("Niesparowany: kliknij „Połącz z firmą…”");
            // Post defers the modal pairing dialog until the message loop runs, so the constructor
            // returns first.
            _ui.Post(_ => ShowPair(), null);
        }
    }

    private void Start()
    {
        // Cancelling the previous token stops an earlier runner before a new one is built from the
        // current settings.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        var api = new AgentApiClient(_settings.ApiUrl, null, "pelvetec/" + AgentVersion.Current) { Token = _settings.Token };
        var processor = new JobProcessor(api, _settings, new WinFormsInteraction(_ui),
            save: s => _store.Save(s));
        var runner = new AgentRunner(api, processor, Environment.OSVersion.VersionString, 25);
        // Runner events arrive off the UI thread, so they are posted before they touch menu items
        // or the tray.
        runner.StatusChanged += (status, detail) => _ui.Post(_ => OnStatus(status, detail), null);
        runner.JobArrived += _ => _ui.Post(_ =>
            _tray.ShowBalloonTip(3000, "PelveTec", "Nowe zadanie podpisu z Welvefen.", ToolTipIcon.Info), null);

        // The runner task is fire-and-forget. Cancellation is swallowed silently, and any other
        // exception is shown as Offline with its message.
        _ = Task.Run(async () =>
        {
            try { await runner.RunAsync(token); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _ui.Post(_ => OnStatus(AgentStatus.Offline, ex.Message), null); }
        });
    }

    private void OnStatus(AgentStatus status, string? detail)
    {
        switch (status)
        {
            case AgentStatus.Online:
                // A detail from the runner takes precedence over the stored company name.
                SetStatus("Połączony: " + (detail ?? _settings.CompanyName));
                break;
            case AgentStatus.Offline:
                SetStatus("Brak połączenia, ponawiam…");
                break;
            case AgentStatus.Connecting:
                SetStatus("Łączenie…");
                break;
            case AgentStatus.Revoked:
                SetStatus("Odłączony w Welvefen: połącz ponownie");
                // Clears the stored pairing and persists it, so the next launch goes to the
                // unpaired branch.
                _settings.ClearPairing(); _store.Save(_settings);
                _tray.ShowBalloonTip(5000, "PelveTec",
                    "Ten program został odłączony w Welvefen. Połącz go ponownie kodem.", ToolTipIcon.Warning);
                break;
            case AgentStatus.UpdateRequired:
                SetStatus("Wymagana aktualizacja programu");
                _tray.ShowBalloonTip(8000, "PelveTec",
                    "Ta wersja jest za stara do podpisywania. Pobierz nową wersję w Welvefen (Deklaracje i JPK).",
                    ToolTipIcon.Warning);
                break;
        }
    }

    private void SetStatus(string text)
    {
        _statusItem.Text = text;
        // The tray tooltip is cut to 63 characters. Example: "PelveTec: " is 10 characters, so a
        // 60-character status gives 70 and keeps only its first 53 characters.
        _tray.Text = ("PelveTec: " + text).Substring(0, Math.Min(("PelveTec: " + text).Length, 63));
    }

    private void ShowPair()
    {
        using var form = new PairForm(_settings, _store);
        if (form.ShowDialog() == DialogResult.OK)
        {
            // Settings are reloaded from the store after OK, replacing the in-memory copy held
            // before the dialog.
            _settings = _store.Load();
            // Short-circuit: TryEnableAutostart is only called when autostart is off and the
            // reloaded settings request it.
            _autostart.Checked = Autostart.IsEnabled() || (_settings.Autostart && TryEnableAutostart());
            Start();
            _tray.ShowBalloonTip(4000, "PelveTec",
                $"Połączono z firmą {_settings.CompanyName}. Program działa przy zegarku.", ToolTipIcon.Info);
        }
    }

    /// <summary>
    /// Returns whether enabling actually took effect, not just that it was requested.
    /// </summary>
    private bool TryEnableAutostart() { Autostart.Set(true); return Autostart.IsEnabled(); }

    private void Unpair()
    {
        if (MessageBox.Show(
            "Odłączyć ten komputer od firmy? Podpisywanie w Welvefen programem przestanie działać, dopóki nie połączysz go ponownie.",
            "PelveTec", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The runner is cancelled before the pairing is cleared and saved.
        _cts?.Cancel();
        _settings.ClearPairing();
        _store.Save(_settings);
        SetStatus("Niesparowany");
    }

    private void OpenApp()
    {
        // UseShellExecute lets the shell open the URL with its default handler. Any failure is
        // ignored.
        try { Process.Start(new ProcessStartInfo(_settings.AppUrl) { UseShellExecute = true }); }
        catch { /* brak przeglądarki — pomijamy */ }
    }

    private void Quit()
    {
        // The icon is hidden before disposal, and ExitThread then ends the application's message
        // loop.
        _cts?.Cancel();
        _tray.Visible = false;
        _tray.Dispose();
        ExitThread();
    }
}
