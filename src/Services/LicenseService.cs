using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using LiveFlow.Models;
using Microsoft.Win32;

namespace LiveFlow.Services;

/// <summary>
/// LiveFlow Pro licensing. Licence tokens are checked offline against the public
/// key baked into the app and are bound to this machine's fingerprint. The server
/// re-checks the key online; a cached server-signed token keeps a valid key working
/// offline within a grace window.
/// </summary>
public static partial class LicenseService
{
    // ECDSA (P-256) public key - DER SubjectPublicKeyInfo, base64. Pairs with a
    // private key held only by the key generator.
    private const string PublicKeyB64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAELgR3eCtFg/jTJId1SVzls3/d/9XQfxonOByaIy36Te6x4NZGFzl+bTEu37Gul0BkBWLGELB2U+6QQzr8dGHfvw==";

    // Built-in fallback, used when liveflow_server.txt lists no address.
    private const string DefaultServer = "https://licensing-server.example/admin/api.php";
    private const string ServerFileName = "liveflow_server.txt";
    private const int OfflineGraceDays = 3;     // re-check cached server verdict within this window

    private static readonly string Dir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LiveFlow");
    private static readonly string FilePath = Path.Combine(Dir, "license.json");
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    private static readonly object Gate = new();

    private sealed class Saved
    {
        public string? Key { get; set; }
        public string? Token { get; set; }      // cached server-signed licence token
        public long Seen { get; set; }          // anti clock-back marker (unix time)
    }

    public static bool IsPro { get; private set; }
    public static string Name { get; private set; } = "";
    public static long ExpiresUnix { get; private set; }      // 0 = lifetime
    public static string Message { get; private set; } = "";
    public static string SavedKey => _saved.Key ?? "";
    private static Saved _saved = new();

    public static event Action? Changed;

    /// <summary>Whether the activation service was reachable on the last check.
    /// Null until the first probe completes.</summary>
    public static bool? ServerOnline { get; private set; }

    /// <summary>Raised when <see cref="ServerOnline"/> flips.</summary>
    public static event Action? ServerChanged;

    /// <summary>Probes the activation service without activating anything (empty
    /// key = reachability probe only).</summary>
    public static async Task CheckServerAsync() => await PostAsync("");

    private static void SetOnline(bool online)
    {
        // The event fires only on a real change, so repeated probes with the same result stay
        // quiet.
        if (ServerOnline == online) return;
        ServerOnline = online;
        ServerChanged?.Invoke();
    }

    /// <summary>Server addresses to try, in order, read from the liveflow_server.txt
    /// file. Lines starting with # are comments. Example contents:
    ///   https://licensing-server.example/admin/api.php
    ///   http://localhost/web/admin/api.php
    /// The file is created with that example the first time it is read.</summary>
    public static IReadOnlyList<string> ServerUrls
    {
        get
        {
            var list = new List<string>();
            try
            {
                var path = Path.Combine(ConfigService.ServerFolder, ServerFileName);
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(ConfigService.ServerFolder);
                    File.WriteAllText(path,
                        "# LiveFlow server addresses, one per line. The first reachable one is used.\r\n" +
                        "https://licensing-server.example/admin/api.php\r\n" +
                        "http://localhost/web/admin/api.php\r\n");
                }
                foreach (var line in File.ReadAllLines(path))
                {
                    var u = line.Trim();
                    // Blank lines and # comments are skipped; only entries beginning with http(s)
                    // count. The order is kept, since earlier addresses are tried first.
                    if (u.Length == 0 || u.StartsWith('#')) continue;
                    if (u.StartsWith("http", StringComparison.OrdinalIgnoreCase)) list.Add(u);
                }
            }
            catch { }
            // Never empty: at least DefaultServer is always returned.
            if (list.Count == 0) list.Add(DefaultServer);
            return list;
        }
    }

    // ---------- Hardware fingerprint ----------

    public static string Hwid => _hwid ??= ComputeHwid();
    private static string? _hwid;

    private static string ComputeHwid()
    {
        try
        {
            // Stable per-machine parts, hashed together.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            string mg = ReadReg(hklm,
                @"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
            // The "LF1|" prefix and the field order are part of the fingerprint; changing either
            // changes every machine's Hwid.
            var raw = $"LF1|{mg}|"
                   + ReadReg(hklm,
                       @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString") + "|"
                   + ReadReg(hklm,
                       @"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardManufacturer") + "|"
                   + ReadReg(hklm,
                       @"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct") + "|"
                   + ReadReg(hklm,
                       @"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName");
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
            // The first 16 hex characters (64 bits of the hash) are grouped as four blocks of
            // four, e.g. "1A2B-3C4D-5E6F-7081". The format must stay identical, or existing tokens
            // stop matching.
            string hex = Convert.ToHexString(hash)[..16];
            return string.Join('-', System.Linq.Enumerable.Range(0, 4)
                .Select(i => hex.Substring(i * 4, 4)));
        }
        catch
        {
            // Fallback: machine name (still roughly per-machine, just weaker).
            var raw = "LF1|" + Environment.MachineName + "|" + Environment.UserDomainName;
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
            string hex = Convert.ToHexString(hash)[..16];
            return string.Join('-', System.Linq.Enumerable.Range(0, 4)
                .Select(i => hex.Substring(i * 4, 4)));
        }
    }

    private static string ReadReg(RegistryKey root, string path, string name)
    {
        try
        {
            using var k = root.OpenSubKey(path);
            // Missing keys or values become empty strings, so the fingerprint still computes with
            // fewer parts.
            return (k?.GetValue(name)?.ToString() ?? "").Trim();
        }
        catch { return ""; }
    }

    // ---------- Token verification ----------

    private static byte[] B64u(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of 4 for Convert.FromBase64String: a 22-character segment gets two
        // '=' (22 % 4 = 2, (4 - 2) % 4 = 2); a 24-character one gets none.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }

    /// <summary>Validates a signed license token against the baked public key.
    /// Checks signature, machine binding, expiry and the server re-check window.
    /// Returns null on success.</summary>
    private static string? Validate(string token, out string name, out long exp)
    {
        name = ""; exp = 0;
        try
        {
            var parts = token.Split('.');
            // A token is exactly "payload.signature", both base64url. Any other shape, and any
            // exception below, is reported as a damaged file.
            if (parts.Length != 2) return "Licence file is damaged.";
            byte[] payload = B64u(parts[0]);
            byte[] sig = B64u(parts[1]);

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyB64), out _);
            // The signature is checked before the payload is parsed, so only JSON signed by the
            // matching private key is ever read.
            if (!ecdsa.VerifyData(payload, sig, HashAlgorithmName.SHA256,
                                  DSASignatureFormat.Rfc3279DerSequence))
                return "Licence signature is not valid.";

            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            var hwid = root.GetProperty("hwid").GetString();
            // The token is bound to the fingerprint from Hwid; comparison ignores case because it
            // is hex.
            if (!string.Equals(hwid, Hwid, StringComparison.OrdinalIgnoreCase))
                return "This licence belongs to another computer.";
            exp = root.GetProperty("exp").GetInt64();
            long chk = root.GetProperty("chk").GetInt64();
            name = root.TryGetProperty("name", out var nm) ? (nm.GetString() ?? "") : "";

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // exp of 0 means lifetime and never expires.
            if (exp > 0 && now > exp) return "The licence has expired.";
            // Must have been verified against the server recently (revocation window).
            if (now > chk + OfflineGraceDays * 86400) return
                "The licence could not be re-checked online. Connect to the internet once.";
            return null;
        }
        catch { return "Licence file is damaged."; }
    }

    // ---------- Public API ----------

    public static void Load()
    {
        lock (Gate)
        {
            try
            {
                if (File.Exists(FilePath))
                    _saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath)) ?? new Saved();
            }
            catch { _saved = new Saved(); }
            Evaluate();
        }
    }

    private static void Evaluate()
    {
        bool wasPro = IsPro; var wasName = Name;
        // With no cached token the app is Free; a key alone unlocks nothing.
        if (string.IsNullOrEmpty(_saved.Token)) Set(false, "", 0, "Free version. Enter a licence key to unlock Pro.");
        else
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Clock-back detection against the freshest known time.
            if (_saved.Seen > 0 && now + 86400 < _saved.Seen)
                Set(false, "", 0, "The system clock was set back. Fix the date and restart.");
            else
            {
                string? err = Validate(_saved.Token!, out var n, out var exp);
                if (err == null)
                {
                    // Seen only moves forward, so winding the clock back can never lower the
                    // marker. It is written to disk only when it advances.
                    if (now > _saved.Seen) { _saved.Seen = now; Persist(); }
                    Set(true, n, exp, "");
                }
                else Set(false, n, exp, err);
            }
        }
        // Listeners are notified only when the Pro state or licensee name changes, not on every
        // evaluation.
        if (wasPro != IsPro || wasName != Name) Changed?.Invoke();
    }

    private static void Set(bool pro, string name, long exp, string msg)
    { IsPro = pro; Name = name; ExpiresUnix = exp; Message = msg; }

    private static void Persist()
    {
        try { Directory.CreateDirectory(Dir); File.WriteAllText(FilePath, JsonSerializer.Serialize(_saved)); }
        catch { }
    }

    /// <summary>The running client version (x.y.z), taken from the assembly version.</summary>
    public static readonly string AppVersion =
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1";

    /// <summary>Activate with a key string. Returns null on success, else error.</summary>
    public static async Task<string?> ActivateAsync(string key)
    {
        key = (key ?? "").Trim().ToUpperInvariant();
        // Keys are trimmed and upper-cased before sending and storing, so the comparison with
        // _saved.Key below is case-insensitive in effect.
        if (key.Length < 6) return "Enter your licence key.";

        var (active, msg, token, reachable) = await PostAsync(key);
        // The network call happens outside the lock; Gate only guards reading and writing of
        // _saved and the evaluated state.
        lock (Gate)
        {
            if (active && token != null)
            {
                var err = Validate(token, out var n, out var exp);
                if (err != null) return err;
                _saved.Key = key; _saved.Token = token;
                // Math.Max keeps an earlier, later Seen when the clock is behind; that way
                // activating cannot reset the clock-back marker.
                _saved.Seen = Math.Max(_saved.Seen, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                Persist(); Evaluate();
                return null;
            }
            // Server says this fingerprint must deactivate.
            if (reachable && key == _saved.Key) { _saved.Token = null; Persist(); Evaluate(); }
        }
        return msg;
    }

    /// <summary>Background re-check (revocation window refresh). Fails silently
    /// when offline - Validate's grace window then decides.</summary>
    public static async Task RefreshAsync()
    {
        string? key; lock (Gate) key = _saved.Key;
        if (string.IsNullOrEmpty(key)) return;
        var (active, msg, token, reachable) = await PostAsync(key!);
        lock (Gate)
        {
            // The new token goes through the same signature and machine check before it replaces
            // the cached one, so a bad reply cannot overwrite a good token.
            if (active && token != null && Validate(token, out _, out _) == null)
            { _saved.Token = token; Persist(); Evaluate(); }
            else if (reachable)
            { _saved.Token = null; Persist(); Evaluate(); Message = msg ?? Message; Changed?.Invoke(); }
            else Evaluate();
        }
    }

    /// <summary>The config the pipeline actually runs with. Free gets stripped
    /// settings; pro gets the user's config untouched.</summary>
    public static LiveFlowConfig Effective(LiveFlowConfig cfg)
    {
        if (IsPro) return cfg;
        var c = cfg.Clone();
        // Free users get a single pass and at most 2x generation.
        c.Passes = 1;                              // 2x only
        c.FlowMultiplier = Math.Min(c.FlowMultiplier, 2);
        c.FpsMode = false;
        c.FpsLite = false;
        c.SuperResolution = false;
        c.FlowMfg = false;
        c.FlowPerformance = false;
        c.Vrr = false;
        // MFG's GPU reservation is locked back to its defaults for free.
        c.MfgGpuReserve = 0.25;
        c.MfgGpuTargetUtil = 0.88;
        return c;
    }

    /// <summary>True when none of the settings would be altered by
    /// <see cref="Effective"/> (used to enable Start for free).</summary>
    public static bool WithinFreeLimits(LiveFlowConfig c) =>
        c.Passes <= 1 && c.FlowMultiplier <= 2 && !c.SuperResolution && !c.FlowMfg
        && !c.FlowPerformance && !c.Vrr
        && !c.FpsMode && !c.FpsLite
        && Math.Abs(c.MfgGpuReserve       - 0.25) < 1e-9
        && Math.Abs(c.MfgGpuTargetUtil    - 0.88) < 1e-9;
}
