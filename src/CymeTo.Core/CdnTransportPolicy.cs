/*
 * Recognises, rewrites and pins one fixed VLESS-over-xhttp outbound shape inside a JSON proxy
 * configuration. Accepts is a strict whitelist: an outbound passes only if every key is allowed
 * and every value matches the fixed host, port, TLS and xhttp settings or a bounded range, using
 * the small Text, Integer, Range and Boolean checks. SubscriptionConfig returns a copy in which
 * outbounds that can be made to pass are swapped for their passing form. Pin then edits a
 * configuration in place so passing outbounds force IPv4 and Domain resolves to Edge through
 * dns.hosts. Retired is a looser scan for the host or edge address anywhere.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Globalization;
using System.Text.RegularExpressions;
namespace CymeTo.Core;

public static class CdnTransportPolicy
{
    /// <summary>
    /// The only peer address, TLS server name and xhttp host that Accepts allows.
    /// </summary>
    public const string Domain = "media-relay.example";
    /// <summary>
    /// SubscriptionConfig rewrites a peer address equal to this to Domain, and Pin maps Domain to
    /// it in dns.hosts.
    /// </summary>
    public const string Edge = "203.0.113.10";
    public const string Path = "/files/download/";
    /// <summary>
    /// True if any outbound names Domain or Edge as a peer, TLS server name or xhttp host; a null
    /// configuration or missing outbounds gives false. Every outbound Accepts passes also makes
    /// this true, since both require the peer address Domain.
    /// </summary>
    public static bool Retired(JsonObject configuration)
    {
        if (configuration?["outbounds"] is not JsonArray outbounds) return false;
        foreach(var outbound in outbounds.OfType<JsonObject>())
        {
            if(outbound["settings"] is JsonObject settings && settings["vnext"] is JsonArray peers && peers.OfType<JsonObject>().Any(peer=>Text(peer,"address",Domain)||Text(peer,"address",Edge)))return true;
            if(outbound["streamSettings"] is JsonObject stream && ((stream["tlsSettings"] is JsonObject tls && Text(tls,"serverName",Domain))||(stream["xhttpSettings"] is JsonObject xhttp && Text(xhttp,"host",Domain))))return true;
        }
        return false;
    }
    /// <summary>
    /// Allow-list check: keys may be missing, but none outside names may appear, so an empty object
    /// passes.
    /// </summary>
    private static bool Keys(JsonObject obj, params string[] names)=>obj.All(p=>names.Contains(p.Key));
    /// <summary>
    /// Because JSON keys are unique, a matching count plus Keys means exactly these keys are
    /// present.
    /// </summary>
    private static bool Exact(JsonObject obj, params string[] names)=>obj.Count==names.Length&&Keys(obj,names);
    /// <summary>
    /// Needs a JSON string with an ordinal match; a missing key, a number or null gives false.
    /// </summary>
    private static bool Text(JsonObject obj,string key,string value)=>obj[key] is JsonValue text&&text.TryGetValue<string>(out var actual)&&actual==value;
    /// <summary>
    /// Reads the raw JSON number text, so 443, 443.0 and 4.43e2 all pass for 443, while the string
    /// "443" fails on its kind and 443.5 fails the truncation test.
    /// </summary>
    private static bool Integer(JsonNode? value,long min,long max)=>value is JsonValue number&&number.GetValueKind()==JsonValueKind.Number&&double.TryParse(number.ToJsonString(),NumberStyles.Float,CultureInfo.InvariantCulture,out var parsed)&&double.IsFinite(parsed)&&parsed==Math.Truncate(parsed)&&parsed>=min&&parsed<=max;
    /// <summary>
    /// Takes an integer 0..maximum, or a string of at most 24 chars holding one digit group or two
    /// non-decreasing groups joined by '-': "10-20" passes, "20-10", "1-2-3" and "" fail.
    /// ASCII-only digits are enforced by the regex, and an overflowing group fails long.TryParse.
    /// </summary>
    private static bool Range(JsonNode? value,int maximum) { if(Integer(value,0,maximum))return true; if(value is not JsonValue range||!range.TryGetValue<string>(out var text)||text.Length>24)return false; var parts=text.Split('-'); if(parts.Length is <1 or >2)return false; long previous=-1; foreach(var part in parts){ if(!Regex.IsMatch(part,@"\A[0-9]+\z")||!long.TryParse(part,out var item)||item<previous||item>maximum)return false; previous=item;} return true; }
    /// <summary>
    /// Needs a real JSON boolean equal to expected; the string "false" fails.
    /// </summary>
    private static bool Boolean(JsonNode? value,bool expected)=>value is JsonValue flag&&flag.TryGetValue<bool>(out var actual)&&actual==expected;
    public static bool Accepts(JsonObject outbound)
    {
        // Peer and user checks: exactly one peer at Domain port 443 and one user whose id is a
        // hyphenated "D" GUID, with encryption "none", flow absent or empty, and level absent or
        // 0..255.
        if(!Keys(outbound,"tag","protocol","settings","streamSettings","mux")||!Text(outbound,"protocol","vless")||outbound["settings"] is not JsonObject settings||!Exact(settings,"vnext")||settings["vnext"] is not JsonArray peers||peers.Count!=1||peers[0] is not JsonObject peer||!Exact(peer,"address","port","users")||!Text(peer,"address",Domain)||!Integer(peer["port"],443,443)||peer["users"] is not JsonArray users||users.Count!=1||users[0] is not JsonObject user||!Keys(user,"id","encryption","flow","level")||!Guid.TryParseExact(Subscription.Text(user,"id"),"D",out _)||!Text(user,"encryption","none")||(user.ContainsKey("flow")&&!Text(user,"flow",""))||(user.ContainsKey("level")&&!Integer(user["level"],0,255)))return false;
        if(outbound["streamSettings"] is not JsonObject stream||!Keys(stream,"network","security","tlsSettings","xhttpSettings","sockopt"))return false;
        var network=Subscription.Text(stream,"network"); if(network is not ("xhttp" or "splithttp"))return false;
        // TLS must offer exactly ["h2"] with the firefox fingerprint and no insecure mode; xhttp
        // must have exactly these four keys, and extra must carry the fixed HEAD, body, query, id
        // and path placements.
        if(!Text(stream,"security","tls")||stream["tlsSettings"] is not JsonObject tls||!Keys(tls,"serverName","allowInsecure","alpn","fingerprint")||!Text(tls,"serverName",Domain)||!Text(tls,"fingerprint","firefox")||(tls.ContainsKey("allowInsecure")&&!Boolean(tls["allowInsecure"],false))||tls["alpn"] is not JsonArray alpn||alpn.Count!=1||alpn[0]is null||alpn[0]!.GetValueKind()!=JsonValueKind.String||alpn[0]!.GetValue<string>()!="h2"||stream["xhttpSettings"] is not JsonObject xhttp||!Exact(xhttp,"host","path","mode","extra")||!Text(xhttp,"host",Domain)||!Text(xhttp,"path",Path)||!Text(xhttp,"mode","packet-up")||xhttp["extra"] is not JsonObject extra||!Text(extra,"uplinkHTTPMethod","HEAD")||!Text(extra,"uplinkDataPlacement","body")||!Text(extra,"seqPlacement","query")||!Text(extra,"seqKey","id")||!Text(extra,"sessionIDPlacement","path"))return false;
        // An optional sockopt may only force IPv4, which is exactly what Pin writes, so a pinned
        // outbound still passes.
        if(stream.ContainsKey("sockopt")&&(stream["sockopt"] is not JsonObject sockopt||!Exact(sockopt,"domainStrategy")||!Text(sockopt,"domainStrategy","ForceIPv4")))return false;
        if(outbound.ContainsKey("mux"))
        {
            if(outbound["mux"] is not JsonObject mux)return false;
            // With enabled false, only concurrency -1..128 may join it; otherwise, including a
            // missing or non-boolean enabled, it needs all four keys with enabled true,
            // concurrency -1, xudpConcurrency 1..16 and "allow".
            if(Boolean(mux["enabled"],false)? !Keys(mux,"enabled","concurrency")||(mux.ContainsKey("concurrency")&&!Integer(mux["concurrency"],-1,128)):!Exact(mux,"enabled","concurrency","xudpConcurrency","xudpProxyUDP443")||!Boolean(mux["enabled"],true)||!Integer(mux["concurrency"],-1,-1)||!Integer(mux["xudpConcurrency"],1,16)||!Text(mux,"xudpProxyUDP443","allow"))return false;
        }
        // This key check runs after the value checks above, so it only adds the ban on unknown
        // keys in extra.
        if(!Keys(extra,"SessionIDTable","headers","noSSEHeader","scStreamUpServerSecs","seqKey","seqPlacement","sessionIDLength","sessionIDKey","sessionIDPlacement","uplinkChunkSize","uplinkDataKey","uplinkDataPlacement","uplinkHTTPMethod","xPaddingBytes","xPaddingHeader","xPaddingKey","xPaddingMethod","xPaddingObfsMode","xPaddingPlacement","xmux","scMaxEachPostBytes","scMinPostsIntervalMs"))return false;
        if(extra.ContainsKey("headers")&&(extra["headers"] is not JsonObject headers||!Keys(headers,"User-Agent","X-Code")||headers.Any(p=>p.Value is not JsonValue value||!value.TryGetValue<string>(out var text)||text.Length>2048||text.Any(char.IsControl))))return false;
        if(extra.ContainsKey("xmux")&&(extra["xmux"] is not JsonObject xmux||!Keys(xmux,"cMaxReuseTimes","maxConcurrency","hKeepAlivePeriod","hMaxRequestTimes","hMaxReusableSecs")||xmux.Any(p=>!Range(p.Value,100000))))return false;
        // Fields not handled above: the two flags take either boolean; size fields cap at 1048576,
        // scMinPostsIntervalMs at 60000 and the rest at 4096. Any other field, including those
        // already matched above, must be a 1-64 char identifier.
        foreach(var (field,item) in extra) if(field is not ("headers" or "xmux")){if(field is "noSSEHeader" or "xPaddingObfsMode"){if(!Boolean(item,false)&&!Boolean(item,true))return false;} else if(field is "uplinkChunkSize" or "sessionIDLength" or "scStreamUpServerSecs" or "xPaddingBytes" or "scMaxEachPostBytes" or "scMinPostsIntervalMs"){if(!Range(item,field is "uplinkChunkSize" or "scMaxEachPostBytes"?1048576:field=="scMinPostsIntervalMs"?60000:4096))return false;} else if(item is not JsonValue named||!named.TryGetValue<string>(out var identifier)||!Regex.IsMatch(identifier,"\\A[A-Za-z0-9_-]{1,64}\\z"))return false;}
        return true;
    }
    public static JsonObject SubscriptionConfig(JsonObject source)
    {
        // The deep clone leaves source untouched; outbounds that cannot be made to pass stay as
        // they were.
        var copy=source.DeepClone().AsObject();
        if(copy["outbounds"] is not JsonArray outbounds)return copy;
        for(var index=0;index<outbounds.Count;index++){
            if(outbounds[index] is not JsonObject item||item["streamSettings"] is not JsonObject stream||!Text(stream,"security","tls"))continue;
            // Edits go to a further clone, so a failed candidate leaves the copied outbound
            // unchanged, including its finalmask and Edge address.
            var candidate=item.DeepClone().AsObject();candidate["streamSettings"]!.AsObject().Remove("finalmask");
            // Example: a single peer at Edge becomes a peer at Domain, which is the only address
            // Accepts allows.
            if(candidate["settings"] is JsonObject settings&&settings["vnext"] is JsonArray peers&&peers.Count==1&&peers[0] is JsonObject peer&&Text(peer,"address",Edge))peer["address"]=Domain;
            if(Accepts(candidate))outbounds[index]=candidate;
        }
        return copy;
    }
    public static void Pin(JsonObject root)
    {
        if(root["outbounds"] is not JsonArray outbounds)return;
        // Edits root in place; when nothing passes, it returns before touching dns.
        var trusted=outbounds.OfType<JsonObject>().Where(Accepts).ToArray();
        if(trusted.Length==0)return;
        // Replaces any existing sockopt; Accepts allows only this value, so a second Pin changes
        // nothing.
        foreach(var outbound in trusted) outbound["streamSettings"]!["sockopt"]=new JsonObject{["domainStrategy"]="ForceIPv4"};
        // Missing dns or hosts objects are created; any earlier mapping for Domain is overwritten.
        root["dns"]??=new JsonObject();root["dns"]!["hosts"]??=new JsonObject();root["dns"]!["hosts"]![Domain]=new JsonArray(Edge);
    }
}
