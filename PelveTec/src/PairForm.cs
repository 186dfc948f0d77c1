/*
 * Asks for a pairing code and trades it with the service for this agent's credentials. The Pair
 * button's handler trims the code, calls PairAsync on a new client that has no token set, and
 * sends the machine name and OS version. StorePairing then keeps the response in the settings and
 * the store saves them, and then the dialog closes with OK. An ApiException leaves the dialog open
 * and shows its message in the red label.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using PelveTec.Core.Api;
using PelveTec.Core.Protocol;
using PelveTec.Core.Runner;
using PelveTec.Core.Storage;

namespace PelveTec;

/// <summary>
/// Parowanie kodem z Welvefen. On success the pairing is kept in the settings, saved through the
/// store, and the dialog closes with OK; errors stay in the dialog.
/// </summary>
public sealed class PairForm : Form
{
    private readonly AgentSettings _settings;
    private readonly SettingsStore _store;
    private readonly TextBox _code = new() { Dock = DockStyle.Top, Font = new Font(FontFamily.GenericMonospace, 14f) };
    private readonly Label _error = new() { Dock = DockStyle.Fill, ForeColor = Color.Firebrick };
    private readonly Button _pair = new() { Text = "Połącz", AutoSize = true };

    public PairForm(AgentSettings settings, SettingsStore store)
    {
        _settings = settings;
        _store = store;

        Text = "PelveTec: połącz z firmą";
        ClientSize = new Size(380, 170);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Padding = new Padding(12);

        var cancel = new Button { Text = "Anuluj", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.AddRange(new Control[] { cancel, _pair });
        var hint = new Label
        {
            Dock = DockStyle.Top, Height = 30,
            Text = "Wpisz kod połączenia pokazany w Welvefen.",
        };
        // Docked controls added later are laid out first. The hint therefore takes the top, the
        // code box sits under it, the buttons take the bottom, and the error label fills what is
        // left.
        Controls.AddRange(new Control[] { _error, buttons, _code, hint });
        AcceptButton = _pair;
        CancelButton = cancel;
        _pair.Click += async (_, _) =>
        {
            var code = _code.Text.Trim();
            // An empty or whitespace-only code never reaches the service; the user only sees a
            // prompt.
            if (code.Length == 0)
            {
                _error.Text = "Wpisz kod połączenia.";
                return;
            }
            // The button stays disabled while the call runs, so Enter or repeated clicks can't
            // send a second request. The finally block turns it back on after success or an
            // ApiException.
            _pair.Enabled = false;
            _error.Text = "";
            try
            {
                using var api = new AgentApiClient(_settings.ApiUrl, null, "pelvetec/" + AgentVersion.Current);
                var pair = await api.PairAsync(new PairRequest
                {
                    Code = code,
                    AgentVersion = AgentVersion.Current,
                    Hostname = Environment.MachineName,
                    Os = Environment.OSVersion.VersionString,
                }, CancellationToken.None);
                // StorePairing must come before Save, because Save writes what StorePairing put
                // into the settings. Setting DialogResult then closes the modal dialog with OK.
                _settings.StorePairing(pair);
                _store.Save(_settings);
                DialogResult = DialogResult.OK;
            }
            catch (ApiException ex)
            {
                _error.Text = ex.Message;
            }
            finally
            {
                _pair.Enabled = true;
            }
        };
    }
}
