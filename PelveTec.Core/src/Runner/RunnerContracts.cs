/*
 * Declares the runner's shared types: the agent's connection states, the four job outcomes, and
 * the interface through which the runner asks the user to choose a certificate, confirm warnings,
 * and see results or errors.
 */
using System.Collections.Generic;
using PelveTec.Core.Protocol;
using PelveTec.Core.Signing;

namespace PelveTec.Core.Runner
{
    public enum AgentStatus { Connecting, Online, Offline, Revoked, UpdateRequired, Stopped }

    public enum JobOutcome { Done, Cancelled, Failed, Rejected }

    /// <summary>Interakcja z użytkownikiem (okno/dialog). Implementację dostarcza warstwa desktopowa.</summary>
    public interface IUserInteraction
    {
        CertificateChoice ChooseCertificate(SignJobSummary summary, IReadOnlyList<CertificateChoice> choices, string preferredThumbprint);
        bool ConfirmWarnings(SignJobSummary summary, BeginResponse begin);
        void ShowResult(SignJobSummary summary, CompleteResponse result);
        void ShowError(string title, string message);
    }
}
