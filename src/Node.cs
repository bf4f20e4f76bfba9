/*
 * Turns vless, vmess, trojan and ss share links into Node objects, checks them, and holds the
 * Settings that persist the node list. Parse picks a per-protocol parser by scheme prefix. Each
 * parser fills fields from the URI query or from decoded JSON, then calls ApplyTransport, which
 * sets transport fields and may fill in the SNI. Parse finally runs Check, so it returns only
 * nodes whose Check result is null, and each failure leaves as a FormatException. Settings
 * serializes as the node list plus a selected index, and the JsonIgnore members are recomputed
 * from stored fields after loading.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolviRel;

/// <summary>一个代理节点（来自 vless / vmess / trojan / ss 链接）。</summary>
public class Node
{
    /// <summary>
    /// This host is the ConsoleHost for every node except a non-public reality node.
    /// </summary>
    public const string CdnConsoleHost = "vpn.example";

    /// <summary>
    /// The defaults describe a vless reality node over tcp. The parsers for other protocols
    /// overwrite Security and set Flow to empty.
    /// </summary>
    public string Name { get; set; } = "节点";
    public string Server { get; set; } = "";
    public int Port { get; set; }
    public string Uuid { get; set; } = "";
    public int AlterId { get; set; }
    public string Sni { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public string ShortId { get; set; } = "";
    public string Fingerprint { get; set; } = "chrome";
    public string Flow { get; set; } = "xtls-rprx-vision";
    public string Security { get; set; } = "reality";
    public bool Insecure { get; set; }
    public string Transport { get; set; } = "tcp";
    public string WsPath { get; set; } = "/";
    public string WsHost { get; set; } = "";
    public string Protocol { get; set; } = "vless";
    public string ServiceName { get; set; } = "";
    public string Password { get; set; } = "";
    public string Method { get; set; } = "";
    public string Link { get; set; } = "";
    public bool IsPublic { get; set; }

    [JsonIgnore] public bool IsReality => Security.Equals("reality", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Example: a non-public node with Security "REALITY" uses its own Server as the console host,
    /// while any public node or any tls node uses CdnConsoleHost.
    /// </summary>
    [JsonIgnore] public string ConsoleHost => (IsReality && !IsPublic) ? Server : CdnConsoleHost;

    [JsonIgnore] public bool IsValid => Check() == null;

    /// <summary>校验节点字段，返回 null 表示可用，否则是不可用原因。</summary>
    public string? Check()
    {
        // Ports must lie in 1–65535, so a port that failed to parse and was left at 0 is reported
        // as incomplete link information.
        if (string.IsNullOrEmpty(Server) || Port <= 0 || Port > 65535)
            return "链接信息不完整";
        // Protocol is compared case-sensitively, so it relies on the parsers writing lowercase
        // names, with ss links stored as "shadowsocks".
        switch (Protocol)
        {
            case "vless":
            case "vmess":
                if (!Guid.TryParse(Uuid, out _)) return "UUID 无效";
                break;
            case "trojan":
                if (string.IsNullOrEmpty(Password)) return "缺少密码";
                break;
            case "shadowsocks":
                // A missing password and an unlisted method produce the same message.
                if (string.IsNullOrEmpty(Password) || !SsMethods.Contains(Method)) return "不支持的加密方式 " + Method;
                break;
            default: return "不支持的协议 " + Protocol;
        }
        if (IsReality)
        {
            if (Protocol != "vless") return "Reality 仅支持 vless";
            if (string.IsNullOrEmpty(PublicKey)) return "链接缺少公钥 pbk";
            // The key length is checked only as a character count: exactly 43.
            if (PublicKey.Length != 43) return "公钥格式不正确";
            // An empty short id passes. "ab12" passes, "abc" fails on odd length, and any
            // 18-character value fails on length.
            if (ShortId.Length > 16 || ShortId.Length % 2 != 0 || !IsHex(ShortId)) return "short id 格式不正确";
        }
        return null;
    }

    /// <summary>
    /// Returns true for an empty string, which lets an empty ShortId through.
    /// </summary>
    private static bool IsHex(string s)
    {
        foreach (var c in s)
            if (!Uri.IsHexDigit(c)) return false;
        return true;
    }

    /// <summary>
    /// Lookup ignores case. ParseSs stores Method lowercased, so the value it saves matches one of
    /// these entries exactly.
    /// </summary>
    private static readonly HashSet<string> SsMethods = new(StringComparer.OrdinalIgnoreCase)
    {
        "aes-128-gcm", "aes-192-gcm", "aes-256-gcm", "chacha20-ietf-poly1305", "xchacha20-ietf-poly1305",
        "2022-blake3-aes-128-gcm", "2022-blake3-aes-256-gcm", "2022-blake3-chacha20-poly1305"
    };

    /// <summary>
    /// A vmess "scy" value not in this set is replaced with "auto" rather than rejected.
    /// </summary>
    private static readonly HashSet<string> VmessSecurities = new(StringComparer.OrdinalIgnoreCase)
    {
        "auto", "none", "zero", "aes-128-gcm", "chacha20-poly1305"
    };

    private static readonly HashSet<string> Fingerprints = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome", "firefox", "safari", "ios", "android", "edge", "360", "qq", "random", "randomized"
    };

    // -------- 解析 --------
    public static Node Parse(string link)
    {
        // A null link becomes empty, matches no scheme, and gets the unsupported-link error.
        link = (link ?? "").Trim();
        // FormatException subtypes, including Uri and base64 decoding errors, pass through with
        // their own message. Other errors, such as bad vmess JSON, are wrapped with a format-error
        // prefix.
        try
        {
            Node node;
            if (link.StartsWith("vless://", StringComparison.OrdinalIgnoreCase)) node = ParseVless(link);
            else if (link.StartsWith("vmess://", StringComparison.OrdinalIgnoreCase)) node = ParseVmess(link);
            else if (link.StartsWith("trojan://", StringComparison.OrdinalIgnoreCase)) node = ParseTrojan(link);
            else if (link.StartsWith("ss://", StringComparison.OrdinalIgnoreCase)) node = ParseSs(link);
            else throw new FormatException("不支持的链接（需要 vless/vmess/trojan/ss）");
            var err = node.Check();
            if (err != null) throw new FormatException(err);
            return node;
        }
        catch (FormatException) { throw; }
        catch (Exception ex) { throw new FormatException("链接格式错误：" + ex.Message); }
    }

    private static Node ParseVless(string link)
    {
        var uri = new Uri(link);
        var q = ParseQuery(uri.Query);
        // An empty value counts as absent, so the ?? fallbacks apply. For example,
        // "sni=&peer=a.com" gives Sni "a.com".
        string? S(string k) => q.TryGetValue(k, out var v) && v.Length > 0 ? v : null;
        var node = new Node
        {
            Protocol = "vless",
            Uuid = Uri.UnescapeDataString(uri.UserInfo),
            Server = uri.Host.Trim('[', ']'),
            Port = uri.Port,
            Sni = S("sni") ?? S("peer") ?? "",
            PublicKey = S("pbk") ?? "",
            ShortId = S("sid") ?? "",
            Fingerprint = SafeFp(S("fp")),
            Insecure = IsTrue(S("allowInsecure") ?? S("insecure")),
            Link = link
        };
        ApplyName(node, uri);
        // A missing security parameter means "none". Only reality, tls and none are accepted.
        var sec = (S("security") ?? "none").ToLowerInvariant();
        if (sec != "reality" && sec != "tls" && sec != "none") throw new FormatException("不支持的 security（需为 reality / tls / none）");
        node.Security = sec;
        // Reality defaults Flow to the vision flow, while tls and none default to no flow.
        node.Flow = sec == "reality" ? (S("flow") ?? "xtls-rprx-vision") : (S("flow") ?? "");
        if (sec == "reality" && string.IsNullOrEmpty(node.PublicKey)) throw new FormatException("链接缺少公钥 pbk");
        // This must run after Security is set, because the SNI fallback in ApplyTransport reads
        // node.Security.
        ApplyTransport(node, S("type"), S("host"), S("path"), S("serviceName"), S("headerType"));
        return node;
    }

    private static Node ParseTrojan(string link)
    {
        var uri = new Uri(link);
        var q = ParseQuery(uri.Query);
        string? S(string k) => q.TryGetValue(k, out var v) && v.Length > 0 ? v : null;
        var node = new Node
        {
            Protocol = "trojan",
            Password = Uri.UnescapeDataString(uri.UserInfo),
            Server = uri.Host.Trim('[', ']'),
            Port = uri.Port,
            Sni = S("sni") ?? S("peer") ?? "",
            Fingerprint = SafeFp(S("fp")),
            Insecure = IsTrue(S("allowInsecure") ?? S("insecure")),
            Flow = "",
            Link = link
        };
        ApplyName(node, uri);
        var tsec = (S("security") ?? "tls").ToLowerInvariant();
        // Any value other than "none", even an unknown one, is treated as tls.
        node.Security = tsec == "none" ? "none" : "tls"; // trojan 默认按 tls 连
        ApplyTransport(node, S("type"), S("host"), S("path"), S("serviceName"), S("headerType"));
        return node;
    }

    private static Node ParseVmess(string link)
    {
        // The vmess body is base64 JSON before any '#'. The display name comes from the JSON "ps"
        // field, not the fragment.
        var json = DecodeBase64(link.Substring("vmess://".Length).Split('#')[0]);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing key yields "". A non-string value such as a numeric port 443 becomes its JSON
        // text, so int.TryParse still reads it.
        string S(string k)
        {
            if (!root.TryGetProperty(k, out var e)) return "";
            return e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.ToString();
        }
        // An unparseable port or alter id becomes 0, and Check then rejects the port.
        int.TryParse(S("port"), out var port);
        int.TryParse(S("aid"), out var aid);
        var sec = S("scy");
        var node = new Node
        {
            Protocol = "vmess",
            Name = string.IsNullOrWhiteSpace(S("ps")) ? "vmess" : S("ps"),
            Server = S("add").Trim('[', ']'),
            Port = port,
            Uuid = S("id"),
            AlterId = aid,
            Method = VmessSecurities.Contains(sec) ? sec.ToLowerInvariant() : "auto",
            Sni = S("sni"),
            Fingerprint = SafeFp(S("fp")),
            Security = S("tls").Equals("tls", StringComparison.OrdinalIgnoreCase) ? "tls" : "none",
            Insecure = IsTrue(S("allowInsecure")),
            Flow = "",
            Link = link
        };
        // The JSON "path" is passed as both path and gRPC service name, and "type" is used as the
        // header type.
        ApplyTransport(node, S("net"), S("host"), S("path"), S("path"), S("type"));
        return node;
    }

    /// <summary>ss:// 链接：SIP002 与旧版均支持，不支持带 plugin 的节点。</summary>
    private static Node ParseSs(string link)
    {
        var body = link.Substring("ss://".Length);
        var name = "";
        var hash = body.IndexOf('#');
        if (hash >= 0)
        {
            name = Uri.UnescapeDataString(body[(hash + 1)..]);
            body = body[..hash];
        }
        var qm = body.IndexOf('?');
        if (qm >= 0)
        {
            // Any query text containing "plugin" is rejected. Other query parameters are dropped.
            if (body[(qm + 1)..].Contains("plugin", StringComparison.OrdinalIgnoreCase))
                throw new FormatException("暂不支持带 plugin 的 ss 节点");
            body = body[..qm];
        }
        // SIP002：base64(method:password)@host:port；旧版：base64(method:password@host:port)
        var at = body.LastIndexOf('@');
        string userinfo, hostport;
        // Userinfo that contains ':' is taken as percent-encoded method:password. Otherwise it is
        // base64. The last '@' is used so the host part never contains one.
        if (at >= 0)
        {
            userinfo = body[..at];
            hostport = body[(at + 1)..];
            if (!userinfo.Contains(':')) userinfo = DecodeBase64(userinfo);
            else userinfo = Uri.UnescapeDataString(userinfo);
        }
        else
        {
            // In the legacy form the whole body is decoded first and then split at the last '@'.
            var decoded = DecodeBase64(body);
            at = decoded.LastIndexOf('@');
            if (at < 0) throw new FormatException("ss 链接格式错误");
            userinfo = decoded[..at];
            hostport = decoded[(at + 1)..];
        }
        // Splitting at the first colon lets the password itself contain ':'.
        var colon = userinfo.IndexOf(':');
        if (colon < 0) throw new FormatException("ss 链接缺少密码");
        // The last colon separates the port, so "[::1]:8388" gives host "::1" after the bracket
        // trim.
        var portColon = hostport.LastIndexOf(':');
        if (portColon < 0) throw new FormatException("ss 链接缺少端口");
        // A trailing '/' is stripped. A non-numeric port stays 0, and Check rejects it.
        int.TryParse(hostport[(portColon + 1)..].TrimEnd('/'), out var port);
        return new Node
        {
            Protocol = "shadowsocks",
            Name = string.IsNullOrWhiteSpace(name) ? "ss" : name,
            Server = hostport[..portColon].Trim('[', ']'),
            Port = port,
            Method = userinfo[..colon].ToLowerInvariant(),
            Password = userinfo[(colon + 1)..],
            Security = "none",
            Flow = "",
            Link = link
        };
    }

    private static void ApplyTransport(Node node, string? type, string? host, string? path, string? service, string? headerType)
    {
        // A missing type means tcp. The type is lowercased before the switch.
        type = string.IsNullOrEmpty(type) ? "tcp" : type.ToLowerInvariant();
        if (type == "tcp" && string.Equals(headerType, "http", StringComparison.OrdinalIgnoreCase))
            throw new FormatException("暂不支持 tcp+http 伪装头");
        switch (type)
        {
            case "tcp":
                node.Transport = "tcp";
                break;
            case "ws":
                node.Transport = "ws";
                node.WsPath = string.IsNullOrEmpty(path) ? "/" : path;
                // The WebSocket host falls back to the SNI. If the SNI is also empty, WsHost stays
                // empty.
                node.WsHost = string.IsNullOrEmpty(host) ? node.Sni : host;
                break;
            case "httpupgrade":
                node.Transport = "httpupgrade";
                node.WsPath = string.IsNullOrEmpty(path) ? "/" : path;
                node.WsHost = string.IsNullOrEmpty(host) ? node.Sni : host;
                break;
            case "grpc":
                node.Transport = "grpc";
                node.ServiceName = service ?? "";
                break;
            default:
                throw new FormatException("暂不支持的传输方式 type=" + type);
        }
        // Only tls nodes borrow WsHost as SNI. For example, a ws+tls link with host=a.com and no
        // sni ends with Sni "a.com".
        if (node.Security == "tls" && string.IsNullOrEmpty(node.Sni))
            node.Sni = !string.IsNullOrEmpty(node.WsHost) ? node.WsHost : "";
    }

    private static void ApplyName(Node node, Uri uri)
    {
        var name = Uri.UnescapeDataString(uri.Fragment.TrimStart('#'));
        if (!string.IsNullOrWhiteSpace(name)) node.Name = name;
    }

    /// <summary>
    /// An unknown or empty fingerprint becomes "chrome". A known one is stored lowercased.
    /// </summary>
    private static string SafeFp(string? fp)
        => string.IsNullOrEmpty(fp) || !Fingerprints.Contains(fp) ? "chrome" : fp.ToLowerInvariant();

    /// <summary>
    /// Only "1" and "true" in any case count as true. "yes" is false.
    /// </summary>
    private static bool IsTrue(string? v) =>
        v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);

    public static string DecodeBase64(string s)
    {
        // URL-safe characters are mapped back to standard base64, and line breaks are removed.
        s = s.Trim().Replace('-', '+').Replace('_', '/').Replace("\r", "").Replace("\n", "");
        // Percent-escapes are decoded, so "%3D" becomes '=' before padding.
        s = Uri.UnescapeDataString(s);
        // The string is padded to a multiple of four: a 6-character string gets two '=' (4 − 6 % 4
        // = 2), and an 8-character string gets none ((4 − 0) % 4 = 0).
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        // Invalid base64 throws FormatException, which Parse passes through unchanged.
        return Encoding.UTF8.GetString(Convert.FromBase64String(s));
    }

    /// <summary>
    /// 服务器地址是否可作为公网地址路由：排除 localhost、回环、未指定地址以及 IPv4 内网与链路本地地址。
    /// </summary>
    public bool IsRoutableServer()
    {
        // Hostnames are not resolved, so every name except "localhost" counts as routable.
        if (!IPAddress.TryParse(Server, out var ip))
            return !Server.Equals("localhost", StringComparison.OrdinalIgnoreCase);
        // For IPv6 only loopback and the unspecified address are excluded. The private ranges
        // below are checked for IPv4 only.
        if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any)) return false;
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            if (b[0] == 10 || b[0] == 0) return false;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;
            if (b[0] == 192 && b[1] == 168) return false;
            if (b[0] == 169 && b[1] == 254) return false;
        }
        return true;
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        // Keys ignore case, a repeated key keeps its last value, and a bare key with no '=' maps
        // to "".
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        query = (query ?? "").TrimStart('?');
        if (string.IsNullOrEmpty(query)) return result;
        foreach (var part in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            if (eq < 0) { result[Uri.UnescapeDataString(part)] = ""; continue; }
            var k = Uri.UnescapeDataString(part[..eq]);
            var v = Uri.UnescapeDataString(part[(eq + 1)..]);
            result[k] = v;
        }
        return result;
    }
}

public class Settings
{
    /// <summary>
    /// This is null whenever the index is out of range, including the default -1 and an index left
    /// past the end after the list shrinks.
    /// </summary>
    [JsonIgnore] public Node? Selected => SelectedIndex < 0 || SelectedIndex >= Nodes.Count ? null : Nodes[SelectedIndex];
    public List<Node> Nodes { get; set; } = new();
    public int SelectedIndex { get; set; } = -1;
    public bool SmartRouting { get; set; } = true;
}
