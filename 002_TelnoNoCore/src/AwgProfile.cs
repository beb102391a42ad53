using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace TelnoNo.Core;

/// <summary>
/// An AmneziaWG lease in wg-quick form, checked the way <see cref="ProxyProfile"/> checks its
/// settings: anything outside the allowlist, or any value out of range, rejects the whole profile.
/// </summary>
public sealed class AwgProfile
{
    /// <summary>The peer's host:port as written; the tunnel helper resolves it.</summary>
    public string Endpoint { get; }
    /// <summary>The UAPI "set" lines for the device. The endpoint is left to the helper.</summary>
    public string Uapi { get; }
    public string[] Addresses { get; }
    public string[] DnsServers { get; }

    private AwgProfile(string endpoint, string uapi, string[] addresses, string[] dnsServers)
    {
        Endpoint = endpoint; Uapi = uapi; Addresses = addresses; DnsServers = dnsServers;
    }

    /// <summary>
    /// Keeps the keys out of logs and debug output.
    /// </summary>
    public override string ToString() => "AwgProfile(credentials=redacted)";

    public static AwgProfile Parse(string text)
    {
        // Size bounds are checked before parsing, as ProxyProfile does.
        if (text.Length < 30 || text.Length > 16384) throw new FormatException("Invalid VPN profile");
        var allowed = new Dictionary<string, string[]>
        {
            ["Interface"] = ["PrivateKey", "Address", "DNS", "Jc", "Jmin", "Jmax", "S1", "S2", "H1", "H2", "H3", "H4"],
            ["Peer"] = ["PublicKey", "PresharedKey", "Endpoint", "AllowedIPs", "PersistentKeepalive"],
        };
        var sections = new Dictionary<string, Dictionary<string, string>>();
        Dictionary<string, string>? current = null;
        string? section = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // One section of each kind; a repeated or unknown section rejects the profile.
                var name = line[1..^1];
                if (!allowed.ContainsKey(name) || sections.ContainsKey(name)) throw new FormatException("Unsupported profile section");
                sections[section = name] = current = [];
                continue;
            }
            var split = line.IndexOf('=');
            if (current is null || section is null || split < 1) throw new FormatException("Invalid VPN profile");
            var key = line[..split].Trim();
            if (!allowed[section].Contains(key) || current.ContainsKey(key)) throw new FormatException("Unsupported profile setting");
            var value = line[(split + 1)..].Trim();
            // Rejects empty values and control characters, as ProxyProfile's Str does.
            if (value.Length is < 1 or > 1024 || value.Any(c => c < 32 || c == 127)) throw new FormatException("Invalid VPN setting");
            current[key] = value;
        }
        if (!sections.TryGetValue("Interface", out var face) || !sections.TryGetValue("Peer", out var peer)) throw new FormatException("Invalid VPN profile");

        string Required(Dictionary<string, string> values, string key) => values.GetValueOrDefault(key) ?? throw new FormatException("Missing VPN setting");
        string Key(string? value)
        {
            // WireGuard keys are 32 bytes in Base64; UAPI wants them in lower-case hex.
            var bytes = new byte[32];
            if (value is null || value.Length != 44 || !Convert.TryFromBase64String(value, bytes, out var length) || length != 32) throw new FormatException("Invalid VPN key");
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }
        string[] List(string value) => value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        string[] Cidrs(string value)
        {
            // Host bits may be set, as in an interface address like 10.8.0.2/24.
            bool Valid(string item) => item.Split('/') is [var address, var bits] && IPAddress.TryParse(address, out var ip)
                && int.TryParse(bits, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var size)
                && size <= (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128);
            var items = List(value);
            if (items.Length == 0 || !items.All(Valid)) throw new FormatException("Invalid VPN address");
            return items;
        }
        long Number(Dictionary<string, string> values, string key, long min, long max)
        {
            if (!long.TryParse(Required(values, key), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value) || value < min || value > max) throw new FormatException("Invalid AmneziaWG setting");
            return value;
        }

        var privateKey = Key(Required(face, "PrivateKey"));
        var publicKey = Key(Required(peer, "PublicKey"));
        var presharedKey = peer.TryGetValue("PresharedKey", out var psk) ? Key(psk) : null;
        var addresses = Cidrs(Required(face, "Address"));
        var dns = List(Required(face, "DNS"));
        if (dns.Length == 0 || dns.Any(x => !IPAddress.TryParse(x, out _))) throw new FormatException("Invalid VPN DNS");
        var allowedIps = Cidrs(Required(peer, "AllowedIPs"));

        // host:port, with the last colon splitting so a bracketed IPv6 host keeps its colons.
        var endpoint = Required(peer, "Endpoint");
        var colon = endpoint.LastIndexOf(':');
        var host = colon > 0 ? endpoint[..colon] : "";
        if (host.Length > 253 || !Regex.IsMatch(host, @"^(?:[a-zA-Z0-9](?:[a-zA-Z0-9.\-]*[a-zA-Z0-9])?|\[[a-fA-F0-9:]+\])$") || host.Contains("..")
            || !int.TryParse(endpoint[(colon + 1)..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
            throw new FormatException("Invalid VPN endpoint");

        var jc = Number(face, "Jc", 1, 128);
        var jmin = Number(face, "Jmin", 0, 1280);
        var jmax = Number(face, "Jmax", jmin, 1280);
        var s1 = Number(face, "S1", 0, 1280);
        var s2 = Number(face, "S2", 0, 1280);
        var headers = new[] { "H1", "H2", "H3", "H4" }.Select(x => Number(face, x, 1, uint.MaxValue)).ToArray();
        // The four header values tell the packet types apart, so they must differ.
        if (headers.Distinct().Count() != 4) throw new FormatException("Invalid AmneziaWG setting");
        long? keepalive = peer.ContainsKey("PersistentKeepalive") ? Number(peer, "PersistentKeepalive", 0, 65535) : null;

        var uapi = new StringBuilder();
        uapi.Append($"private_key={privateKey}\njc={jc}\njmin={jmin}\njmax={jmax}\ns1={s1}\ns2={s2}\n");
        for (var index = 0; index < 4; index++) uapi.Append($"h{index + 1}={headers[index]}\n");
        uapi.Append($"replace_peers=true\npublic_key={publicKey}\n");
        if (presharedKey is not null) uapi.Append($"preshared_key={presharedKey}\n");
        if (keepalive is not null) uapi.Append($"persistent_keepalive_interval={keepalive}\n");
        uapi.Append("replace_allowed_ips=true\n");
        foreach (var ip in allowedIps) uapi.Append($"allowed_ip={ip}\n");
        return new AwgProfile(endpoint, uapi.ToString(), addresses, dns);
    }
}
