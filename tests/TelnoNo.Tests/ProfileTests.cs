/*
 * Checks that connection profiles parse and convert correctly. Each proxy sample is parsed and
 * turned into a core configuration, and the first outbound of that configuration is inspected. The
 * AWG sample is parsed from its INI-style text into UAPI lines, addresses, DNS servers and an
 * endpoint. Every theory row starts from a valid sample, changes one substring and expects
 * FormatException, so each row pins a single validation rule.
 */
using System.Text.Json.Nodes;
using TelnoNo.Core;

namespace TelnoNo.Tests;

public class ProfileTests
{
    [Fact]
    public void EachProxyProtocolParsesAndBuildsItsCoreConfiguration()
    {
        // The fifth argument replaces the sample host as the outbound address, as the first
        // assertion shows; the whole JSON is parsed, and only outbound 0 is returned.
        JsonNode Outbound(string protocol, string text) =>
            JsonNode.Parse(ProxyProfile.Parse(protocol, text).NativeJson(1080, "user", "pass", 1081, "192.0.2.7", "Ethernet"))!["outbounds"]![0]!;

        var reality = Outbound("vless-reality", Samples.Reality);
        Assert.Equal("192.0.2.7", reality["settings"]!["vnext"]![0]!["address"]!.GetValue<string>());
        // The profile's publicKey is carried into realitySettings as password.
        Assert.Equal("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQ", reality["streamSettings"]!["realitySettings"]!["password"]!.GetValue<string>());

        var cdn = Outbound("vless-cdn", Samples.Cdn);
        // The CDN variant uses TLS, and its httpHost becomes the xhttp host header.
        Assert.Equal("tls", cdn["streamSettings"]!["security"]!.GetValue<string>());
        Assert.Equal("front.example.net", cdn["streamSettings"]!["xhttpSettings"]!["host"]!.GetValue<string>());

        var hysteria = Outbound("hysteria2", Samples.Hysteria);
        Assert.Equal("hysteria", hysteria["protocol"]!.GetValue<string>());
        Assert.Equal("secret-auth", hysteria["streamSettings"]!["hysteriaSettings"]!["auth"]!.GetValue<string>());

        // Without the optional address and interface, the sample host stays the outbound address
        // and the inbound interface setting is auto.
        var root = JsonNode.Parse(ProxyProfile.Parse("hysteria2", Samples.Hysteria).NativeJson(1080, "u", "p", 1081))!;
        Assert.Equal("hy.example.net", root["outbounds"]![0]!["settings"]!["address"]!.GetValue<string>());
        Assert.Equal("auto", root["inbounds"]![0]!["settings"]!["autoOutboundsInterface"]!.GetValue<string>());
        // ToString must expose neither the auth value nor the obfs password.
        Assert.DoesNotContain("secret", ProxyProfile.Parse("hysteria2", Samples.Hysteria).ToString());
    }

    [Theory]
    [InlineData("vless-reality", "\"mode\":\"auto\"", "\"mode\":\"fast\"")]
    [InlineData("vless-reality", "\"port\":443", "\"port\":70000")]
    [InlineData("vless-reality", "\"path\":\"/xh\"", "\"path\":\"/x?h\"")]
    [InlineData("vless-reality", "\"shortId\":\"0a1b\"", "\"shortId\":\"0a1\"")]
    [InlineData("vless-reality", "\"host\":\"edge.example.net\"", "\"host\":\"edge..example.net\"")]
    [InlineData("vless-cdn", "\"fingerprint\":\"firefox\"", "\"fingerprint\":\"firefox\",\"extra\":\"x\"")]
    [InlineData("hysteria2", "\"auth\":\"secret-auth\"", "\"auth\":\"\"")]
    [InlineData("wireguard", "port", "port")]
    public void ProxyProfilesRejectWhatTheyDoNotAccept(string protocol, string from, string to)
    {
        // Rows in turn: unknown mode, port above 65535, path with a query mark, odd-length
        // shortId, empty host label, unknown extra field, empty auth, and a protocol name that is
        // rejected outright because the wireguard row replaces port with itself.
        var text = (protocol switch { "vless-cdn" => Samples.Cdn, "hysteria2" => Samples.Hysteria, _ => Samples.Reality }).Replace(from, to);
        Assert.Throws<FormatException>(() => ProxyProfile.Parse(protocol, text));
    }

    [Fact]
    public void AnAwgProfileGivesItsUapiAddressesDnsAndEndpoint()
    {
        var profile = AwgProfile.Parse(Samples.Awg());
        // UAPI expects lowercase hex of the same 32 bytes that the config gives as base64.
        var hex = Convert.ToHexString(Convert.FromBase64String(Samples.Key)).ToLowerInvariant();

        Assert.Equal("awg.example.net:51820", profile.Endpoint);
        Assert.Equal(["10.8.0.2/32", "fd00::2/128"], profile.Addresses);
        Assert.Equal(["1.1.1.1", "2606:4700:4700::1111"], profile.DnsServers);
        // Interface keys come first, then replace_peers, then peer keys, with allowed IPs after
        // replace_allowed_ips; Address, DNS and Endpoint stay out of the UAPI text and are exposed
        // separately.
        Assert.Equal($"private_key={hex}\njc=4\njmin=40\njmax=70\ns1=20\ns2=30\nh1=11\nh2=22\nh3=33\nh4=44\nreplace_peers=true\npublic_key={hex}\n"
            + "persistent_keepalive_interval=25\nreplace_allowed_ips=true\nallowed_ip=0.0.0.0/0\nallowed_ip=::/0\n", profile.Uapi);
        // The key must not appear in ToString.
        Assert.DoesNotContain(Samples.Key, profile.ToString());
        // An optional PresharedKey is converted to hex like the other keys.
        Assert.Contains($"preshared_key={hex}\n", AwgProfile.Parse(Samples.Awg().Replace("[Peer]", $"[Peer]\nPresharedKey = {Samples.Key}")).Uapi);
    }

    [Theory]
    [InlineData("Jc = 4", "Jc = 0")]
    [InlineData("Jmax = 70", "Jmax = 30")]
    [InlineData("H4 = 44", "H4 = 11")]
    [InlineData("DNS = 1.1.1.1, 2606:4700:4700::1111", "DNS = dns.example")]
    [InlineData("Address = 10.8.0.2/32, fd00::2/128", "Address = 10.8.0.2/33")]
    [InlineData("Endpoint = awg.example.net:51820", "Endpoint = awg.example.net:0")]
    [InlineData("Endpoint = awg.example.net:51820", "Endpoint = awg_example.net:51820")]
    [InlineData("PersistentKeepalive = 25", "PersistentKeepalive = 25\nMTU = 1280")]
    [InlineData("[Peer]", "[Peer]\nPresharedKey = c2hvcnQ=")]
    [InlineData("[Peer]", "[Other]\nX = 1\n[Peer]")]
    [InlineData("S2 = 30", "")]
    public void AnAwgProfileRejectsAKeyOrValueItDoesNotAccept(string from, string to)
    {
        // Rows in turn: Jc of zero, Jmax below Jmin (30 < 40), H4 equal to H1, a DNS host name, a
        // /33 prefix, port 0, an underscore in the host, an unsupported MTU key, a preshared key
        // that is too short, an unknown section, and a missing S2.
        Assert.Throws<FormatException>(() => AwgProfile.Parse(Samples.Awg().Replace(from, to)));
    }
}
