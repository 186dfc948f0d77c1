/*
 * Shows what a signing job will sign and lets the user pick the certificate to sign with. The
 * constructor writes the company, environment, item labels, whether documents are sent afterwards
 * and who requested the job into a read-only text box. It also fills a drop-down with the
 * certificate choices. The caller reads Selected after an OK result; Selected is null when there
 * were no choices.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using PelveTec.Core.Protocol;
using PelveTec.Core.Signing;

namespace PelveTec;

/// <summary>Co zostanie podpisane i którym certyfikatem; "Podpisz" zamyka z OK.</summary>
public sealed class SignForm : Form
{
    private readonly ComboBox _certificates = new() { Dock = DockStyle.Bottom, DropDownStyle = ComboBoxStyle.DropDownList };

    public CertificateChoice? Selected => _certificates.SelectedItem as CertificateChoice;

    public SignForm(SignJobSummary summary, IReadOnlyList<CertificateChoice> choices, string? preferredThumbprint)
    {
        Text = "PelveTec: podpis z Welvefen";
        ClientSize = new Size(520, 360);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        Padding = new Padding(12);

        var sb = new StringBuilder();
        // The NIP is added only when it is present, giving "Firma: X, NIP 123" or just "Firma: X".
        sb.AppendLine("Firma: " + summary.CompanyName + (summary.CompanyNip is null ? "" : ", NIP " + summary.CompanyNip));
        sb.AppendLine("Środowisko: " + summary.Environment);
        sb.AppendLine();
        sb.AppendLine("Do podpisu:");
        foreach (var item in summary.Items) sb.AppendLine("•  " + item.Label);
        sb.AppendLine();
        sb.AppendLine(summary.SendAfter ? "Po podpisie dokumenty zostaną wysłane do bramki." : "Po podpisie dokumenty nie zostaną wysłane.");
        if (summary.RequestedBy is not null) sb.AppendLine("Zlecił: " + summary.RequestedBy);
        var details = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, TabStop = false, ScrollBars = ScrollBars.Vertical, Text = sb.ToString() };

        _certificates.Items.AddRange(choices.ToArray<object>());
        // Preselects the choice whose thumbprint equals the preferred one. With no match it
        // preselects the first choice, and with an empty list null, which leaves nothing selected.
        var preferred = choices.FirstOrDefault(c => c.Thumbprint == preferredThumbprint) ?? choices.FirstOrDefault();
        _certificates.SelectedItem = preferred;

        var sign = new Button { Text = "Podpisz", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Anuluj", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.AddRange(new Control[] { cancel, sign });
        var label = new Label { Dock = DockStyle.Bottom, Height = 24, Text = "Certyfikat:", TextAlign = ContentAlignment.BottomLeft };
        // Bottom-docked controls added later sit lower: the buttons go at the very bottom, the
        // certificate list above them and its label above that. The details box fills the rest.
        Controls.AddRange(new Control[] { details, label, _certificates, buttons });
        AcceptButton = sign;
        CancelButton = cancel;
    }
}
