using SolviRel;
using Xunit;

namespace SolviRel.Tests;

public class NodeParseTests
{
    public const string Uuid = "27886b0f-8233-403b-98a0-1d92cb15d373";
    public const string Pbk = "BWYymqB3tPlLJv7DlBncjvzq8HaKzp-VzQqgOdt-md8";
    public const string Reality = $"vless://{Uuid}@203.0.113.10:443?security=reality&pbk={Pbk}&sid=6ba85179&sni=www.example.com#home";

    [Fact]
    public void ParsesOneGoodLinkOfEachKind()
    {
        var vless = Node.Parse(Reality);
        Assert.Equal(("vless", "home", "203.0.113.10", 443, Uuid), (vless.Protocol, vless.Name, vless.Server, vless.Port, vless.Uuid));
        Assert.Equal(("reality", Pbk, "6ba85179", "xtls-rprx-vision"), (vless.Security, vless.PublicKey, vless.ShortId, vless.Flow));

        var vmess = Node.Parse("vmess://eyJ2IjogIjIiLCAicHMiOiAidm1lc3Mtd3MiLCAiYWRkIjogIjIwMy4wLjExMy4yMCIsICJwb3J0IjogIjg0NDMiLCAiaWQiOiAiMjgzMzk0YTQtYzk2Yy00NmNhLThjOGMtMzlkZDg5MTYxNWYwIiwgImFpZCI6ICIwIiwgInNjeSI6ICJhZXMtMTI4LWdjbSIsICJuZXQiOiAid3MiLCAiaG9zdCI6ICJjZG4uZXhhbXBsZS5jb20iLCAicGF0aCI6ICIvcmF5IiwgInRscyI6ICJ0bHMiLCAic25pIjogImNkbi5leGFtcGxlLmNvbSJ9");
        Assert.Equal(("vmess", "vmess-ws", "203.0.113.20", 8443, "283394a4-c96c-46ca-8c8c-39dd891615f0"), (vmess.Protocol, vmess.Name, vmess.Server, vmess.Port, vmess.Uuid));
        Assert.Equal(("aes-128-gcm", "tls", "ws", "/ray", "cdn.example.com"), (vmess.Method, vmess.Security, vmess.Transport, vmess.WsPath, vmess.WsHost));

        var trojan = Node.Parse("trojan://p%40ss@203.0.113.12:443?sni=trojan.example.com#t");
        Assert.Equal(("trojan", "p@ss", "tls", "trojan.example.com"), (trojan.Protocol, trojan.Password, trojan.Security, trojan.Sni));

        var sip002 = Node.Parse("ss://YWVzLTI1Ni1nY206c2VjcmV0@203.0.113.30:8388#ss-new");
        Assert.Equal(("shadowsocks", "aes-256-gcm", "secret", "203.0.113.30", 8388, "ss-new"),
            (sip002.Protocol, sip002.Method, sip002.Password, sip002.Server, sip002.Port, sip002.Name));

        var legacy = Node.Parse("ss://Y2hhY2hhMjAtaWV0Zi1wb2x5MTMwNTpvbGQtcGFzc0AyMDMuMC4xMTMuMzE6ODM4OQ==#ss-old");
        Assert.Equal(("chacha20-ietf-poly1305", "old-pass", "203.0.113.31", 8389), (legacy.Method, legacy.Password, legacy.Server, legacy.Port));
    }

    [Theory]
    [InlineData("http://203.0.113.10/", "不支持的链接")]
    [InlineData($"vless://{Uuid}@203.0.113.10:443?security=reality", "缺少公钥 pbk")]
    [InlineData("vless://not-a-uuid@203.0.113.10:443", "UUID 无效")]
    [InlineData("ss://YWVzLTI1Ni1nY206c2VjcmV0@203.0.113.30:8388?plugin=obfs-local", "plugin")]
    [InlineData($"vless://{Uuid}@203.0.113.10:443?type=tcp&headerType=http", "tcp+http")]
    [InlineData($"vless://{Uuid}@203.0.113.10:443?type=kcp", "type=kcp")]
    public void RefusesWhatItCannotConnect(string link, string reason)
    {
        Assert.Contains(reason, Assert.Throws<FormatException>(() => Node.Parse(link)).Message);
    }
}
