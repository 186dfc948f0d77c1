/*
 * Holds and persists the agent's configuration and pairing secrets. AgentSettings keeps the token
 * and signing key only as DPAPI-protected Base64 tied to the current Windows user, and decrypts
 * them on every read of Token or SigningKey. SettingsStore stores the settings as JSON in a
 * per-user folder. Load falls back to defaults for a missing or unreadable file, clears a pairing
 * whose secrets no longer decrypt, and applies URL overrides from environment variables; Save
 * writes through a temporary file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelveTec.Core.Protocol;

namespace PelveTec.Core.Storage
{
    public sealed class AgentSettings
    {
        public const string DefaultApiUrl = "https://api.welvefen.example";
        public const string DefaultAppUrl = "https://app.welvefen.example";

        public string ApiUrl { get; set; } = DefaultApiUrl;
        public string AppUrl { get; set; } = DefaultAppUrl;

        public string? AgentId { get; set; }
        public string? CompanyId { get; set; }
        public string? CompanyName { get; set; }
        public string? TokenProtected { get; set; }
        public string? SigningKeyProtected { get; set; }
        public string? LastThumbprint { get; set; }
        public bool Autostart { get; set; } = true;

        /// <summary>
        /// All three values are required; a partial pairing, such as an id without a signing key,
        /// counts as unpaired.
        /// </summary>
        public bool IsPaired =>
            !string.IsNullOrEmpty(AgentId) && !string.IsNullOrEmpty(TokenProtected) && !string.IsNullOrEmpty(SigningKeyProtected);

        /// <summary>
        /// Extra entropy mixed into DPAPI. A value protected with different entropy fails to
        /// unprotect, which Load treats as a lost pairing.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("welvefen-agent-v1");

        /// <summary>
        /// CurrentUser scope ties the result to this Windows account, so a settings file copied to
        /// another account cannot be decrypted.
        /// </summary>
        public static string Protect(string plain) =>
            Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser));

        public static string Unprotect(string protectedValue) =>
            Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), Entropy, DataProtectionScope.CurrentUser));

        /// <summary>
        /// Not serialized. Each read decrypts again and throws InvalidOperationException when
        /// unpaired, or CryptographicException or FormatException when the stored value is damaged.
        /// </summary>
        [JsonIgnore]
        public string Token => Unprotect(TokenProtected ?? throw new InvalidOperationException("Brak tokenu"));
        [JsonIgnore]
        public string SigningKey => Unprotect(SigningKeyProtected ?? throw new InvalidOperationException("Brak klucza"));

        /// <summary>
        /// Replaces all pairing fields together; LastThumbprint, the URLs and Autostart are kept.
        /// </summary>
        public void StorePairing(PairResponse pair)
        {
            AgentId = pair.AgentId;
            CompanyId = pair.Company.Id;
            CompanyName = pair.Company.Name;
            TokenProtected = Protect(pair.Token);
            SigningKeyProtected = Protect(pair.SigningKey);
        }

        public void ClearPairing()
        {
            // LastThumbprint, the URLs and Autostart survive unpairing.
            AgentId = CompanyId = CompanyName = TokenProtected = SigningKeyProtected = null;
        }
    }

    public sealed class SettingsStore
    {
        private readonly string _path;

        public SettingsStore(string? directory = null)
        {
            // Precedence: explicit argument, then PELVETEC_DIR, then the per-user local
            // application data folder.
            var dir = directory
                ?? Environment.GetEnvironmentVariable("PELVETEC_DIR")
                ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welvefen", "Agent");
            // Creates the folder up front; CreateDirectory does nothing if it already exists.
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, "settings.json");
        }

        public AgentSettings Load()
        {
            AgentSettings settings;
            try
            {
                // A missing file gives defaults; the file is not written until Save.
                settings = File.Exists(_path)
                    ? Json.Deserialize<AgentSettings>(File.ReadAllText(_path, Encoding.UTF8))
                    : new AgentSettings();
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException)
            {
                // Bad JSON or a read error silently gives defaults, and the damaged file stays
                // until the next Save replaces it.
                settings = new AgentSettings();
            }
            // Secrets that no longer decrypt (another user profile, a damaged value) leave the
            // agent unpaired too.
            try { if (settings.IsPaired) { _ = settings.Token; _ = settings.SigningKey; } }
            catch (Exception ex) when (ex is CryptographicException || ex is FormatException) { settings.ClearPairing(); }

            // Zmienne środowiskowe nadpisują zapisany adres.
            var api = Environment.GetEnvironmentVariable("WELVEFEN_API_URL");
            // The override is applied to the returned object only, but a later Save writes it as
            // the stored URL.
            if (!string.IsNullOrWhiteSpace(api)) settings.ApiUrl = api!;
            var app = Environment.GetEnvironmentVariable("WELVEFEN_APP_URL");
            if (!string.IsNullOrWhiteSpace(app)) settings.AppUrl = app!;

            return settings;
        }

        public void Save(AgentSettings settings)
        {
            // Writing the temporary file first leaves the existing settings.json untouched if the
            // write fails. The text is UTF-8 without a BOM.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, Json.Serialize(settings), new UTF8Encoding(false));
            // File.Move with two arguments does not replace an existing target, hence the delete
            // first.
            if (File.Exists(_path)) File.Delete(_path);
            File.Move(tmp, _path);
        }
    }
}
