/*
 * Resolves two kinds of DNS host name through the supplied callback, then edits the configuration
 * in place. The names come from Reality-secured VLESS endpoints and from HTTPS DNS servers that
 * have no static hosts entry. Each endpoint address becomes the first IPv4 answer, and each DNS
 * server name gets a hosts entry listing all of its IPv4 answers. The result counts names with and
 * without any answer.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
namespace CymeTo.Core;
public static class RuntimeBootstrap {
    public sealed record Result(int Resolved,int Unresolved);
    // Resolve the proxy endpoint names in parallel up front, so the tunnel does
    // not have to look up its own servers through itself.
    public static async Task<Result> PrepareAsync(JsonObject root, Func<string,CancellationToken,Task<IPAddress[]>> resolve, CancellationToken token) {
        // A missing or null dns.hosts is created here; a non-object value is rejected below.
        var dns=root["dns"]!.AsObject();dns["hosts"]??=new JsonObject();
        if(dns["hosts"] is not JsonObject staticHosts) throw new FormatException("configuration.dns");
        var endpoints=new List<(JsonObject Endpoint,string Host)>();
        foreach(var outbound in root["outbounds"]!.AsArray().OfType<JsonObject>()) {
            if(Subscription.Text(outbound,"protocol","")!="vless" || outbound["streamSettings"]?["realitySettings"] is not JsonObject reality || string.IsNullOrWhiteSpace(Subscription.Text(reality,"serverName",""))) continue;
            // IP literals fail the Dns host-name test and are left unchanged.
            foreach(var endpoint in ((outbound["settings"]?["vnext"] as JsonArray)??new JsonArray()).OfType<JsonObject>()) { var host=Subscription.Text(endpoint,"address",""); if(Uri.CheckHostName(host)==UriHostNameType.Dns) endpoints.Add((endpoint,host)); }
        }
        // DNS-over-HTTPS server names without a static hosts entry are pinned to
        // their resolved addresses as well.
        var dnsNames=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var entry in root["dns"]!["servers"] as JsonArray??new JsonArray()) {
            // Server entries may be plain strings or objects with an address field.
            Uri? server=null; var raw=entry is JsonObject so?Subscription.Text(so,"address",""):entry?.GetValue<string>();
            if(Uri.TryCreate(raw,UriKind.Absolute,out server) && server.Scheme=="https" && server.HostNameType==UriHostNameType.Dns && !staticHosts.ContainsKey(server.Host) && !staticHosts.ContainsKey("full:"+server.Host)) dnsNames.Add(server.Host);
        }
        // Each name is looked up once, even when several endpoints or a DNS server share it.
        var lookupHosts=endpoints.Select(endpoint=>endpoint.Host).Concat(dnsNames).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if(lookupHosts.Length>256) throw new FormatException("configuration.dns");
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);deadline.CancelAfter(TimeSpan.FromSeconds(8));
        using var capacity=new SemaphoreSlim(4);
        var answers=await Task.WhenAll(lookupHosts.Select(async host=>{
            // Lookups share one 8 s deadline and run at most four at a time. A socket error or the
            // deadline's cancellation yields an empty answer for that name alone, while the
            // caller's own cancellation propagates.
            try { await capacity.WaitAsync(deadline.Token); try { var ips=await resolve(host,deadline.Token);return (host,addresses:ips.Where(ip=>ip.AddressFamily==AddressFamily.InterNetwork).Distinct().ToArray()); } finally { capacity.Release(); } }
            catch(Exception error) when(error is SocketException || (error is OperationCanceledException && !token.IsCancellationRequested)) { return (host,addresses:Array.Empty<IPAddress>()); }
        }));
        token.ThrowIfCancellationRequested();
        foreach(var answer in answers.Where(answer=>answer.addresses.Length!=0)) {
            foreach(var endpoint in endpoints.Where(endpoint=>endpoint.Host.Equals(answer.host,StringComparison.OrdinalIgnoreCase))) endpoint.Endpoint["address"]=answer.addresses[0].ToString();
            // Names with only IPv6 answers count as unresolved and are left untouched.
            if(dnsNames.Contains(answer.host)) staticHosts[answer.host]=new JsonArray(answer.addresses.Select(ip=>JsonValue.Create(ip.ToString())).ToArray());
        }
        return new(answers.Count(answer=>answer.addresses.Length!=0),answers.Count(answer=>answer.addresses.Length==0));
    }
}
