/*
 * Shows the job processor's prompts and results as dialogs on the UI thread and blocks the calling
 * worker until each one closes. OnUi wraps every dialog in SynchronizationContext.Send. It catches
 * any exception raised on the UI thread and rethrows it on the caller's thread. Methods with no
 * result return a dummy 0 so they can reuse the generic helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PelveTec.Core.Protocol;
using PelveTec.Core.Runner;
using PelveTec.Core.Signing;

namespace PelveTec;

/// <summary>Rozmowa z użytkownikiem na wątku interfejsu (Send — synchronicznie).</summary>
public sealed class WinFormsInteraction : IUserInteraction
{
    private readonly SynchronizationContext _ui;

    public WinFormsInteraction(SynchronizationContext ui)
    {
        _ui = ui;
    }

    /// <summary>
    /// result stays at its default unless the callback finishes. An error stored by the callback
    /// takes precedence over the result.
    /// </summary>
    private T OnUi<T>(Func<T> action)
    {
        T result = default!;
        Exception? error = null;
        _ui.Send(_ =>
        {
            try { result = action(); } catch (Exception ex) { error = ex; }
        }, null);
        if (error is not null) throw error;
        return result;
    }

    public CertificateChoice? ChooseCertificate(SignJobSummary summary, IReadOnlyList<CertificateChoice> choices, string? preferredThumbprint) =>
        OnUi(() =>
        {
            using var form = new SignForm(summary, choices, preferredThumbprint);
            // A cancelled or closed dialog yields null, which tells the caller that no certificate
            // was chosen.
            return form.ShowDialog() == DialogResult.OK ? form.Selected : null;
        });

    public bool ConfirmWarnings(SignJobSummary summary, BeginResponse begin) =>
        OnUi(() =>
        {
            var sb = new StringBuilder();
            sb.AppendLine("Welvefen zwraca uwagę na:");
            sb.AppendLine();
            foreach (var w in begin.Warnings) sb.AppendLine("•  " + w);
            sb.AppendLine();
            sb.Append("Czy mimo to podpisać?");
            // The second button (No) is the default, so pressing Enter declines signing.
            return MessageBox.Show(sb.ToString(), "PelveTec: uwagi do podpisu",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        });

    public void ShowResult(SignJobSummary summary, CompleteResponse result) =>
        OnUi(() =>
        {
            var sb = new StringBuilder();
            // Only "signed" and "sent" count as success. Example: three items with two signed and
            // one failed give "Podpisano 2 z 3" and a Warning icon.
            var ok = result.Items.Count(i => i.State == "signed" || i.State == "sent");
            sb.AppendLine(ok == result.Items.Count
                ? "Podpisano wszystkie dokumenty."
                : $"Podpisano {ok} z {result.Items.Count} dokumentów.");
            sb.AppendLine();
            foreach (var item in result.Items)
            {
                // Falls back to the raw submission id when the summary has no matching item.
                var label = summary.Items.FirstOrDefault(s => s.SubmissionId == item.SubmissionId)?.Label ?? item.SubmissionId;
                // Only the states counted in ok get the check mark.
                sb.AppendLine((item.State == "signed" || item.State == "sent" ? "✔  " : "✘  ") + label + (item.Error is null ? "" : ": " + item.Error));
            }
            // The sending note appears only when sending was requested and at least one item
            // succeeded.
            if (summary.SendAfter && ok > 0)
                sb.AppendLine().Append("Wysyłka do bramki trwa. Wynik zobaczysz w Welvefen (Deklaracje i JPK, e-Deklaracje).");
            MessageBox.Show(sb.ToString(), "PelveTec",
                MessageBoxButtons.OK, ok == result.Items.Count ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            // Dummy value, needed only because OnUi is generic.
            return 0;
        });

    public void ShowError(string title, string message) =>
        OnUi(() => { MessageBox.Show(message, "PelveTec: " + title, MessageBoxButtons.OK, MessageBoxIcon.Error); return 0; });
}
