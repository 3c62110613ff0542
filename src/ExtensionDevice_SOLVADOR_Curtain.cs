/*
 * Models a curtain motor's reported status and the feedback shown around movement commands.
 * CurtainReading turns a JSON status object's "dps" values into a closed percentage and a limits
 * flag. CommandFeedback follows one command through Begin, Complete with the id Begin returned,
 * and then Observe as readings arrive, to choose the tile command and status text.
 * ConnectionHealth turns success and failure calls into an online flag. The two licence helpers
 * decide whether movement is allowed: one from policy fields, the other by checking an RSA-signed
 * envelope against the processor MAC and a hashed licence key.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Crestron.SimplSharp;
using Newtonsoft.Json.Linq;

namespace ExtensionDevice_SOLVADOR_Curtain
{
    public sealed class CurtainReading
    {
        public int? Closed;
        public bool? Limits;
        public string ToggleCommand
        {
            // Null unless limits are reported true and a position exists; below 99 counts as not
            // fully closed, so 50 gives "close" while 99 or 100 gives "open".
            get { return !Limits.GetValueOrDefault() || Closed == null ? null : Closed.Value < 99 ? "close" : "open"; }
        }
        public string DisplayPosition
        {
            get
            {
                if (Closed == null) return "Position unavailable";
                int value = Closed.Value;
                if (value <= 1) return "Open";
                if (value >= 99) return "Closed";
                // Readings within 1 of a preset snap to it, so 49 shows "50%" but 47 shows "47%".
                foreach (int preset in new[] { 25, 50, 75 })
                    if (Math.Abs(value - preset) <= 1) return preset + "%";
                return value + "%";
            }
        }
        /// <summary>
        /// Absent keys leave their field null, but at least one must be present; a missing or empty
        /// dps, a wrong token type, or a position outside 0..100 throws FormatException.
        /// </summary>
        public static CurtainReading Parse(string json)
        {
            JObject dps = JObject.Parse(json)["dps"] as JObject;
            if (dps == null || !dps.HasValues) throw new FormatException("No status");
            CurtainReading reading = new CurtainReading();
            if (dps["2"] != null)
            {
                if (dps["2"].Type != JTokenType.Integer) throw new FormatException();
                int position = (int)dps["2"];
                if (position < 0 || position > 100) throw new FormatException();
                reading.Closed = position;
            }
            if (dps["102"] != null)
            {
                if (dps["102"].Type != JTokenType.Boolean) throw new FormatException();
                reading.Limits = (bool)dps["102"];
            }
            if (reading.Closed == null && reading.Limits == null) throw new FormatException("No usable status");
            return reading;
        }
    }

    internal sealed class CommandFeedback
    {
        /// <summary>
        /// Incremented by both Begin and Clear, so a Complete carrying an older id is ignored.
        /// </summary>
        private long sequence;
        private long until;
        private string text;
        private string requestedCommand;
        private int? target;
        private bool awaitingSend;
        private string lastDirection;
        public string NextTileCommand(long now, int? closed)
        {
            // Stop is offered while a non-stop command is unsent or a movement target is still
            // inside its window; otherwise the ends offer the opposite, and midway, or with no
            // position, it flips lastDirection, so a last "close" at 40 gives "open".
            if ((awaitingSend && requestedCommand != "stop") || (target != null && now < until)) return "stop";
            if (closed >= 99) return "open";
            if (closed <= 1) return "close";
            return lastDirection == "close" ? "open" : "close";
        }
        public long Begin(string command)
        {
            sequence++;
            requestedCommand = command;
            target = null;
            awaitingSend = true;
            if (command == "open" || command == "close") lastDirection = command;
            // Stop text shows at once with no expiry until Complete replaces it.
            if (command == "stop") { text = "Stop"; until = long.MaxValue; }
            return sequence;
        }
        public void Complete(long id, bool sent, long now)
        {
            // Also ignores completions after Clear, since requestedCommand is then null.
            if (id != sequence || requestedCommand == null) return;
            awaitingSend = false;
            if (!sent)
            {
                text = "Command unconfirmed";
                target = null;
                until = now + 4000;
                return;
            }
            text = requestedCommand == "open" ? "Opening..." : requestedCommand == "close" ? "Closing..." : requestedCommand == "stop" ? "Stop" : "Setting " + requestedCommand + "%...";
            // Any other command is read as a percentage: "30" gives target 30, text "Setting
            // 30%..." and a 120000 window; stop or a failed send gets 4000 with no target.
            target = requestedCommand == "stop" ? (int?)null : requestedCommand == "open" ? 0 : requestedCommand == "close" ? 100 : int.Parse(requestedCommand);
            until = now + (target != null ? 120000 : 4000);
        }
        public void Observe(int? closed, bool? limits)
        {
            if (target == null) return;
            // Feedback is dropped once limits are not reported true.
            if (!limits.GetValueOrDefault()) { Clear(); return; }
            if (closed == null) return;
            // Target 0 is reached at 1 or less, 100 at 99 or more, and others within 1, e.g.
            // target 30 clears at 29 to 31.
            if (target.Value == 0 ? closed.Value <= 1 : target.Value == 100 ? closed.Value >= 99 : Math.Abs(closed.Value - target.Value) <= 1) Clear();
        }
        public string Display(long now, string fallback)
        {
            if (text == null) return fallback;
            if (now < until) return text;
            // Once the window passes, a target that was never reached reports unconfirmed movement
            // instead of falling back.
            return target == null ? fallback : "Movement unconfirmed";
        }
        public void Clear()
        {
            sequence++;
            text = null;
            requestedCommand = null;
            target = null;
            until = 0;
            awaitingSend = false;
        }
    }

    public sealed class ConnectionHealth
    {
        private long lastSuccess;
        private bool seen;
        private int failures;
        public void Reset() { seen = false; failures = 0; lastSuccess = 0; }
        public void Success(long now) { lastSuccess = now; seen = true; failures = 0; }
        /// <summary>
        /// Capped at 3, the count that makes Online false until the next Success.
        /// </summary>
        public void Failure() { if (failures < 3) failures++; }
        /// <summary>
        /// Needs at least one success since Reset, fewer than 3 failures since it, and a last
        /// success less than 15000 before now.
        /// </summary>
        public bool Online(long now) { return seen && failures < 3 && now - lastSuccess < 15000; }
    }

    internal static class LicencePolicy
    {
        public static bool AllowsMovement(bool stopping, bool checkedLicence, bool valid, string status, DateTime? expiry, DateTime now)
        {
            // && binds tighter than ||, so expiry matters only for "trial", which must end after
            // now.
            return !stopping && checkedLicence && valid && (status == "active" || status == "trial" && expiry != null && now < expiry.Value);
        }
    }

    internal static class OfflineLicence
    {
        private const string Modulus = "te4aZa/k3vh9cLvAmRfZvE3/hJycbGjA+A8sNVEyweywEyRAFOIQ/nfpMVLX6rD/oWvq9xZoMaWtZzIVchbX6IJZinLZCWhAYejjlMOKHH2bdK3dkESKATLghleQwsrCuv7PY/6dARYPSnFNuJslDir713dQQFAoTQQV7e//nFtz8M4tUrjEQmstmK/3W2uxv883GyBZBRBYukH6JASv8EzhNQawcgnuRIRlEVtn5mWBZlDBdHdTxO2E7bKQGe+K74zu5OJ20vcd7SmnMYzW2crL9kRC3QNvhc9A32SGGcuDaoYlIHcU8V9UMdbvDqeR2YA2v9/bGbjgSk/4RgkEHuDsiGGu48jbWCdoJHt6b9y4c6Y0VlqhC/Wjmy1tGfN/rAUJeOolCfJ3BzGPOeIZs1dW5w9FZFkk4MLTpm9NpHBZy4v8Bb6vowXKxS3WARELkPmlZwQVAiZ0rS2HJ1AuzBDSGl4TX7lyE9f2xM3dkGwb2AMMPdYURkFEvoFu3nSV";
        private const string Exponent = "AQAB";
        public static bool IsValid(string envelopeJson, string processorMac, string licenceKey)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(envelopeJson) || envelopeJson.Length > 16384 || string.IsNullOrWhiteSpace(licenceKey)) return false;
                // Separators are stripped and letters uppercased before the 12-hex-digit check, so
                // both colon and dash forms match the signed value.
                string mac = (processorMac ?? string.Empty).Replace(":", "").Replace("-", "").Replace(".", "").ToUpperInvariant();
                if (mac.Length != 12) return false;
                foreach (char c in mac) if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F'))) return false;
                JObject envelope = JObject.Parse(envelopeJson);
                byte[] payload = Convert.FromBase64String((string)envelope["payload"]);
                byte[] signature = Convert.FromBase64String((string)envelope["signature"]);
                // Size limits are checked before any RSA work; a missing field or bad Base64
                // throws and the catch returns false.
                if (payload.Length == 0 || payload.Length > 8192 || signature.Length != 384) return false;
                using (Crestron.SimplSharp.Cryptography.RSACryptoServiceProvider rsa = new Crestron.SimplSharp.Cryptography.RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(new Crestron.SimplSharp.Cryptography.RSAParameters { Modulus = Convert.FromBase64String(Modulus), Exponent = Convert.FromBase64String(Exponent) });
                    if (!rsa.VerifyData(payload, "SHA256", signature)) return false;
                }
                // The strict UTF-8 decoder throws on invalid bytes, which the catch turns into
                // false.
                JObject value = JObject.Parse(new UTF8Encoding(false, true).GetString(payload));
                // Besides the fixed fields, expires_at must be present and explicitly JSON null,
                // so signed payloads with an expiry are rejected here.
                if ((int?)value["version"] != 1 || (string)value["key_id"] != "solvador-rsa-2026-01" ||
                    (string)value["product"] != "tuya-curtains" || (string)value["mac"] != mac || (string)value["status"] != "active" ||
                    value["expires_at"] == null || value["expires_at"].Type != JTokenType.Null) return false;
                using (SHA256 sha = SHA256.Create())
                {
                    // The key is trimmed, SHA-256 hashed and written as lowercase hex before an
                    // ordinal comparison with the signed hash.
                    string local = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(licenceKey.Trim()))).Replace("-", "").ToLowerInvariant();
                    return string.Equals((string)value["license_key_sha256"], local, StringComparison.Ordinal);
                }
            }
            catch (Exception) { return false; }
        }
    }
}
