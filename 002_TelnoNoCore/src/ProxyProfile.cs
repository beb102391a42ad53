/*
 * Validates a JSON proxy profile for one of three protocols against a per-protocol key whitelist
 * and value rules, then renders it as a full proxy-core configuration string. Parse is the only
 * way to build an instance, and it rejects anything unexpected with FormatException. Because of
 * that, later accessors can read required settings with null-forgiving lookups. NativeJson builds
 * one outbound from the stored settings and wraps it with a tun inbound, a local
 * password-protected SOCKS probe inbound, a metrics listener, DNS and routing rules.
 */
using System.Text.Json.Nodes;

namespace TelnoNo.Core;

public sealed class ProxyProfile
{
    /// <summary>
    /// The parsed profile, kept as given after validation; every accessor reads from it, so it
    /// holds only keys Parse allowed.
    /// </summary>
    private readonly JsonObject settings;
    public string Protocol { get; }
    /// <summary>
    /// A bracketed IPv6 literal passes validation with its brackets but is returned bare here.
    /// </summary>
    public string Host => S("host").Trim('[', ']');

    private ProxyProfile(string protocol, JsonObject settings) { Protocol = protocol; this.settings = settings; }
    public override string ToString() => $"ProxyProfile({Protocol}, credentials=redacted)";
    /// <summary>
    /// Works only for keys Parse has required; a missing key ends in a NullReferenceException from
    /// the null-forgiving access.
    /// </summary>
    private string S(string key) => settings[key]!.GetValue<string>();
    private int Port => settings["port"]!.GetValue<int>();

    public static ProxyProfile Parse(string protocol, string text)
    {
        // Size bounds are checked before any JSON parsing.
        if ((protocol != "vless-reality" && protocol != "vless-cdn" && protocol != "hysteria2") || text.Length < 30 || text.Length > 16384) throw new FormatException("Invalid VPN profile");
        var settings = JsonNode.Parse(text)?.AsObject() ?? throw new FormatException("Invalid VPN profile");
        // The allowed keys are the three common ones plus protocol-specific ones; any extra key
        // rejects the profile, e.g. a vless-reality profile carrying "httpHost" fails at the next
        // check.
        var keys = new HashSet<string>(["host", "port", "serverName"]);
        keys.UnionWith(protocol == "hysteria2" ? ["auth", "obfsPassword"] : ["uuid", "path", "mode", "fingerprint"]);
        if (protocol == "vless-reality") keys.UnionWith(["publicKey", "shortId"]);
        if (protocol == "vless-cdn") keys.Add("httpHost");
        if (settings.Any(x => !keys.Contains(x.Key))) throw new FormatException("Unsupported profile setting");

        // Reads a required string and rejects it when empty, longer than max, or containing a
        // control character below 32 or DEL.
        string Str(string key, int max = 512)
        {
            var x = settings[key]?.GetValue<string>() ?? throw new FormatException("Missing VPN setting");
            if (x.Length is < 1 || x.Length > max || x.Any(c => c < 32 || c == 127)) throw new FormatException("Invalid VPN setting");
            return x;
        }
        // Accepts an alphanumeric-bounded name of letters, digits, dots and hyphens, or a
        // bracketed hex-and-colon literal, capped at 253 characters; ".." is rejected separately
        // because the pattern alone allows consecutive dots.
        void Host(string key)
        {
            var x = Str(key, 253);
            if (!System.Text.RegularExpressions.Regex.IsMatch(x, @"^(?:[a-zA-Z0-9](?:[a-zA-Z0-9.\-]*[a-zA-Z0-9])?|\[[a-fA-F0-9:]+\])$") || x.Contains("..")) throw new FormatException("Invalid VPN host");
        } Host("host"); Host("serverName");
        // An absent port becomes 0, which then fails the range check.
        int port = settings["port"]?.GetValue<int>() ?? 0;
        if (port is < 1 or > 65535) throw new FormatException("Invalid VPN port");
        if (protocol == "hysteria2")
        {
            Str("auth", 1024); Str("obfsPassword", 1024);
        }
        else
        {
            // The user id must be the 36-character 8-4-4-4-12 hex layout.
            if (!System.Text.RegularExpressions.Regex.IsMatch(Str("uuid", 36), "^[a-fA-F0-9]{8}(?:-[a-fA-F0-9]{4}){3}-[a-fA-F0-9]{12}$")) throw new FormatException("Invalid VPN user");
            // The path must start with "/" and contain no query mark, fragment mark or whitespace.
            var path = Str("path"); if (!path.StartsWith('/') || System.Text.RegularExpressions.Regex.IsMatch(path, @"[?#\s]")) throw new FormatException("Invalid XHTTP path");
            var mode = Str("mode", 20); if (mode is not ("auto" or "packet-up" or "stream-up" or "stream-one")) throw new FormatException("Invalid XHTTP mode");
            var fp = Str("fingerprint", 20); if (fp is not ("chrome" or "firefox" or "safari" or "edge" or "randomized")) throw new FormatException("Invalid TLS fingerprint");
            // The public key must be exactly 43 URL-safe base64 characters; shortId is optional, a
            // missing one is read as empty and matches, otherwise it needs an even count of hex
            // digits up to 16. The CDN variant instead requires httpHost to pass the host rules.
            if (protocol == "vless-reality") { if (!System.Text.RegularExpressions.Regex.IsMatch(Str("publicKey", 43), @"^[a-zA-Z0-9_-]{43}$") || !System.Text.RegularExpressions.Regex.IsMatch(settings["shortId"]?.GetValue<string>() ?? "", @"^(?:[a-fA-F0-9]{2}){0,8}$")) throw new FormatException("Invalid REALITY parameters"); }
            else Host("httpHost");
        }
        return new ProxyProfile(protocol, settings);
    }

    /// <summary>
    /// resolvedHost, when given, replaces only the connection address; serverName for TLS still
    /// comes from the profile. A null outboundInterface becomes "auto".
    /// </summary>
    public string NativeJson(int probePort, string probeUser, string probePassword, int metricsPort, string? resolvedHost = null, string? outboundInterface = null)
    {
        var secure = new JsonObject();
        JsonNode outbound = new JsonObject { ["tag"] = "vpn" };
        if (Protocol == "hysteria2")
        {
            outbound["protocol"] = "hysteria";
            outbound["settings"] = new JsonObject { ["version"] = 2, ["address"] = resolvedHost ?? Host, ["port"] = Port };
            secure["network"] = "hysteria"; secure["security"] = "tls";
            secure["tlsSettings"] = new JsonObject { ["serverName"] = S("serverName"), ["alpn"] = new JsonArray("h3"), ["allowInsecure"] = false };
            secure["hysteriaSettings"] = new JsonObject { ["version"] = 2, ["auth"] = S("auth") };
            secure["finalmask"] = new JsonObject { ["udp"] = new JsonArray(new JsonObject { ["type"] = "salamander", ["settings"] = new JsonObject { ["password"] = S("obfsPassword") } }) };
        }
        else
        {
            outbound["protocol"] = "vless";
            outbound["settings"] = new JsonObject { ["vnext"] = new JsonArray(new JsonObject { ["address"] = resolvedHost ?? Host, ["port"] = Port, ["users"] = new JsonArray(new JsonObject { ["id"] = S("uuid"), ["encryption"] = "none" }) }) };
            bool reality = Protocol == "vless-reality";
            var tls = new JsonObject { ["serverName"] = S("serverName"), ["fingerprint"] = S("fingerprint") };
            // REALITY carries the public key under "password" and an empty shortId when none was
            // set; the CDN variant disables insecure certificates and offers h2.
            if (reality) { tls["password"] = S("publicKey"); tls["shortId"] = settings["shortId"]?.GetValue<string>() ?? ""; }
            else { tls["allowInsecure"] = false; tls["alpn"] = new JsonArray("h2"); }
            // Only the CDN variant sets the HTTP Host and xmux limits, with at most one concurrent
            // request per connection.
            var xhttp = new JsonObject { ["path"] = S("path"), ["mode"] = S("mode") }; if (!reality) { xhttp["host"] = S("httpHost"); xhttp["xmux"] = new JsonObject { ["maxConcurrency"] = 1, ["hMaxRequestTimes"] = 600, ["hMaxReusableSecs"] = 1800 }; }
            secure.Add("network", "xhttp"); secure.Add("security", reality ? "reality" : "tls"); secure[reality ? "realitySettings" : "tlsSettings"] = tls; secure["xhttpSettings"] = xhttp;
        }
        outbound["streamSettings"] = secure;
        // Logging is off, and inbound uplink and downlink counters are enabled for the metrics
        // listener. The tun inbound's port 53 traffic goes to the dns outbound, and private,
        // loopback, link-local and multicast ranges go to the blackhole. The CDN variant resolves
        // IPv4 only with a 12000 ms timeout instead of 4000 ms.
        var root = new JsonObject { ["log"] = new JsonObject { ["loglevel"] = "none" }, ["stats"] = new JsonObject(), ["policy"] = new JsonObject { ["system"] = new JsonObject { ["statsInboundUplink"] = true, ["statsInboundDownlink"] = true } }, ["inbounds"] = new JsonArray(
            new JsonObject { ["tag"] = "rr-tun", ["protocol"] = "tun", ["settings"] = new JsonObject { ["name"] = "TelnoNo", ["mtu"] = 1280, ["gateway"] = new JsonArray("172.29.231.1/30", "fdfe:dcba:9876::1/126"), ["dns"] = new JsonArray("172.29.231.2"), ["autoSystemRoutingTable"] = new JsonArray("0.0.0.0/0", "::/0"), ["autoOutboundsInterface"] = outboundInterface ?? "auto", ["autoSystemWfpBlockLeak"] = new JsonArray("dns", "misconfigtun") } },
            new JsonObject { ["tag"] = "probe", ["listen"] = "127.0.0.1", ["port"] = probePort, ["protocol"] = "socks", ["settings"] = new JsonObject { ["auth"] = "password", ["udp"] = false, ["accounts"] = new JsonArray(new JsonObject { ["user"] = probeUser, ["pass"] = probePassword }) } }), ["metrics"] = new JsonObject { ["tag"] = "metrics", ["listen"] = $"127.0.0.1:{metricsPort}" }, ["outbounds"] = new JsonArray(
            outbound, new JsonObject { ["tag"] = "dns", ["protocol"] = "dns", ["settings"] = new JsonObject { ["nonIPQuery"] = "drop" } }, new JsonObject { ["tag"] = "local-block", ["protocol"] = "blackhole" }),
            ["dns"] = new JsonObject { ["tag"] = "rr-dns", ["queryStrategy"] = Protocol == "vless-cdn" ? "UseIPv4" : "UseIP", ["servers"] = new JsonArray(new JsonObject { ["address"] = "https://1.1.1.1/dns-query", ["timeoutMs"] = Protocol == "vless-cdn" ? 12000 : 4000 }) },
            ["routing"] = new JsonObject { ["rules"] = new JsonArray(
                new JsonObject { ["type"] = "field", ["inboundTag"] = new JsonArray("rr-tun"), ["port"] = "53", ["outboundTag"] = "dns" },
                new JsonObject { ["type"] = "field", ["inboundTag"] = new JsonArray("rr-tun"), ["ip"] = new JsonArray("0.0.0.0/8", "10.0.0.0/8", "127.0.0.0/8", "169.254.0.0/16", "172.16.0.0/12", "192.168.0.0/16", "224.0.0.0/3", "::/128", "::1/128", "fc00::/7", "fe80::/10", "ff00::/8"), ["outboundTag"] = "local-block" }) } };
        return root.ToJsonString();
    }
}
