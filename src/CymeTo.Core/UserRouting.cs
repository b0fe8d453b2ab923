/*
 * Checks and stores a user's split-routing choices, which are site exceptions and application
 * rules, and writes them into a proxy runtime JSON config. Merge folds pasted text into the saved
 * site list. Validated requires every saved entry to already be in canonical form. Apply calls
 * Validated, then edits a deep copy of the config. It inserts direct-routing rules for cymeto-tun
 * traffic after the first two existing rules. In OnlySelected mode it also re-scopes the later
 * rules to the selected processes.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace CymeTo.Core;
public sealed record UserRouting
{
    public ApplicationRoutingMode ApplicationMode { get; init; }
    public SiteException[]Sites{get;init;}=[];
    public ApplicationExceptionRule[]Applications{get;init;}=[];

    /// <summary>
    /// Accepts a bare name that starts with a letter, digit or underscore, then has up to 240
    /// letters, digits, spaces, dots, underscores or hyphens, and ends in .exe. It is returned
    /// lowercased, so "MyApp.EXE" becomes "myapp.exe".
    /// </summary>
    public static string ApplicationName(string value) =>
        value is null||value!=value.Trim()||value.Contains("..")||!Regex.IsMatch(value,@"\A[\p{L}\p{N}_][\p{L}\p{N} ._-]{0,240}\.exe\z",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant)
            ?throw new FormatException("apps.name"):value.ToLowerInvariant();
    /// <summary>
    /// A slash, backslash or colon marks a full path, and anything else is treated as a bare name.
    /// Null goes to ApplicationPath, which rejects it.
    /// </summary>
    public static string ApplicationRule(string value) =>value is null||value.Contains('/')||value.Contains('\\')||value.Contains(':')?ApplicationPath(value):ApplicationName(value);
    /// <summary>
    /// Produces forward slashes and an upper-case drive letter, so "c:\Tools\app.exe" becomes
    /// "C:/Tools/app.exe". The output re-validates to itself, which Validated relies on.
    /// </summary>
    public static string ApplicationPath(string value)
    {
        if (value is null||value.Length<7||value.Length>2048||value.Any(char.IsControl))throw new FormatException("apps.path");
        value=value.Replace('\\','/');
        // Segments that are empty, "." or "..", or that end in a space or dot, are refused. The
        // first segment "C:" passes because it ends in a colon.
        if (!Regex.IsMatch(value,@"\A[A-Za-z]:/[^:*?<>|\""\x00]+\.exe\z",RegexOptions.IgnoreCase)||
            value.Split('/').Any(s=>s.Length==0||s is "."or".."||s.EndsWith(' ')||s.EndsWith('.')))
            throw new FormatException("apps.path");
        return char.ToUpperInvariant(value[0])+value[1..];
    }
    public UserRouting Validated()
    {
        if (!Enum.IsDefined(ApplicationMode))throw new FormatException("apps.mode");
        if (Sites is null||Applications is null||Sites.Length>128||Applications.Length>64)throw new FormatException("routing.limit");
        HashSet<string>ids=[];
        // Each saved site must equal what re-parsing its Editable text gives once Enabled and the
        // checked Comment are copied over. Duplicate Ids are rejected.
        foreach (var site in Sites)
            if (site is null||SiteException.Parse(site.Editable,site.Kind=="domain") with{Enabled=site.Enabled,Comment=ValidateComment(site.Comment)}!=site||!ids.Add(site.Id))
                throw new FormatException("site.saved");
        ids.Clear();
        // Paths must already be canonical and unique ignoring case, so "C:/A/x.exe" and
        // "C:/a/X.EXE" clash.
        foreach(var app in Applications)if(app is null||ApplicationRule(app.Path)!=app.Path||!ids.Add(app.Path.ToUpperInvariant()))throw new FormatException("apps.saved");
        return this;
    }

    static string ValidateComment(string? value)
    {
        // Comments are capped at 1024 UTF-8 bytes and may contain no control characters except
        // newline and tab.
        if(value is null||System.Text.Encoding.UTF8.GetByteCount(value)>1024||value.Any(c=>char.IsControl(c)&&c is not '\n'and not'\t'))throw new FormatException("site.comment");
        return value;
    }
    public static SiteException[] Merge(string text,SiteException[] previous,bool subdomains)
    {
        if (text is null||System.Text.Encoding.UTF8.GetByteCount(text)>262144)throw new FormatException("site.limit");
        // A null or malformed previous list is rejected here, before it is copied.
        _=new UserRouting{Sites=previous}.Validated();
        var rows=previous.ToList();var ids=previous.Select(s=>s.Id).ToHashSet();
        string comment="";bool attached=false;
        // Blank lines are skipped. Consecutive '#' lines join with newlines into one comment, and
        // a '#' line that follows a site line starts a fresh comment. The current comment stays in
        // force after a site line, so every later site gets it until the next comment block. A
        // site whose Id already exists is not added again, but takes the current comment when that
        // is non-empty. The list is capped at 128 rows.
        foreach(var raw in text.Split(['\r','\n'])){var trimmed=raw.Trim();if(trimmed.Length==0)continue;if(trimmed.StartsWith('#')){comment=ValidateComment((attached&&comment.Length>0?comment+"\n":"")+trimmed[1..].Trim());attached=true;continue;}attached=false;var parsed=SiteException.Parse(trimmed,subdomains)with{Comment=comment};if(ids.Add(parsed.Id))rows.Add(parsed);else if(comment.Length>0)rows[rows.FindIndex(s=>s.Id==parsed.Id)]=rows.First(s=>s.Id==parsed.Id)with{Comment=comment};if(rows.Count>128)throw new FormatException("site.limit");}
        return rows.ToArray();
    }

    public JsonObject Apply(JsonObject runtime,Func<string,string[]>? applicationIdentities=null)
    {
        Validated();
        // Only the copy is changed, so the caller's runtime object is left as it was.
        var config=runtime.DeepClone().AsObject();
        var domains=Sites.Where(s=>s.Enabled&&s.Kind!="ip").Select(s=>s.XrayDomain()).ToArray();
        var addresses=Sites.Where(s=>s.Enabled&&s.Kind=="ip").Select(s=>s.Value).ToArray();
        // WindowsApplicationIdentity is consulted only when enabled application rules will
        // actually be used.
        applicationIdentities??=ApplicationMode==ApplicationRoutingMode.All||!Applications.Any(a=>a.Enabled)?path=>[path]:WindowsApplicationIdentity.ForConnection();
        // Full paths add the extra identities returned for them, while bare names pass alone.
        // Take(257) stops one past the limit, so 300 distinct rules yield 257 and fail the check
        // below.
        var processesList=ApplicationMode==ApplicationRoutingMode.All?Array.Empty<string>():
            [.. Applications.Where(a=>a.Enabled).SelectMany(a=>a.Path.Contains('/')?new[]{a.Path}.Concat(applicationIdentities(a.Path)):[a.Path]).Select(WindowsApplicationIdentity.Rule).Distinct(StringComparer.OrdinalIgnoreCase).Take(257)];
        if(processesList.Length>256)throw new FormatException("apps.limit");
        // With nothing to route outside OnlySelected mode, the copy is returned without the extra
        // outbound.
        if(domains.Length+addresses.Length+processesList.Length==0&&ApplicationMode!=ApplicationRoutingMode.OnlySelected)return config;
        var outbounds=config["outbounds"]as JsonArray;var rawRules=config["routing"]?["rules"]as JsonArray;
        // An existing cymeto-user-direct outbound makes a second Apply on its own output fail
        // rather than duplicate rules.
        if(outbounds is null||rawRules is null||outbounds.OfType<JsonObject>().Any(o=>Subscription.Text(o,"tag","")=="cymeto-user-direct"))throw new FormatException("routing.config");
        outbounds.Add(new JsonObject{["tag"]="cymeto-user-direct",["protocol"]="freedom",["settings"]=new JsonObject()});
        // New rules go in at index 2, or at the end of a shorter list. oldRules holds clones of
        // the later rules, taken before any insertion.
        int i=Math.Min(2,rawRules.Count);IEnumerable<JsonObject> oldRules=rawRules.Skip(i).OfType<JsonObject>().Select(r=>r.DeepClone().AsObject()).ToArray();
        (string key,string[] values)[] groups=[("domain",domains),("ip",addresses),("process",ApplicationMode==default?processesList:[])];
        // Rules are inserted in domain, ip, process order, each sending matching cymeto-tun
        // traffic direct. Process entries are added only when ApplicationMode is the enum's
        // default value.
        foreach (var group in groups)if(group.values.Length>0)rawRules.Insert(i++,new JsonObject{["type"]="field",["inboundTag"]=new JsonArray("cymeto-tun"),[group.key]=new JsonArray([.. group.values.Select(v=>JsonValue.Create(v))]),["outboundTag"]="cymeto-user-direct"});

        if(ApplicationMode==ApplicationRoutingMode.OnlySelected){
            var dnsBackupRule=rawRules.OfType<JsonObject>().FirstOrDefault(r=>r["inboundTag"]is JsonArray tags&&tags.Any(t=>t?.GetValue<string>()=="cymeto-dns-backup"));
            // The cymeto-dns-backup rule must name an outbound or balancer, since the
            // selected-process fallback below copies that target.
            if(dnsBackupRule is null||(dnsBackupRule["outboundTag"]is null&&dnsBackupRule["balancerTag"]is null))throw new FormatException("routing.config");
            if(processesList.Length>0){
                var used=rawRules.OfType<JsonObject>().Select(r=>Subscription.Text(r,"ruleTag","")).Where(t=>!string.IsNullOrEmpty(t)).ToHashSet(StringComparer.Ordinal);
                foreach(var rule in oldRules){
                    // Rules bound only to other inbounds are skipped, while rules with no
                    // inboundTag array are copied.
                    if(rule["inboundTag"]is JsonArray tags&&!tags.Any(t=>t?.GetValue<string>()=="cymeto-tun"))continue;
                    // A rule that already has a process condition cannot be narrowed to the
                    // selected list.
                    if(rule["process"]is not null)throw new FormatException("routing.process-conflict");
                    var tag=Subscription.Text(rule,"ruleTag","");
                    if(!string.IsNullOrEmpty(tag)){
                        // A ruleTag copied into a process-scoped rule gets the "cymeto-selected:"
                        // prefix, and ":2", ":3"… is appended until no existing tag matches, e.g.
                        // "proxy" becomes "cymeto-selected:proxy", or "cymeto-selected:proxy:2"
                        // if that is already used.
                        var candidate="cymeto-selected:"+tag;var unique=candidate;for(int n=2;!used.Add(unique);++n)unique=candidate+":"+n;rule["ruleTag"]=unique;
                    }
                    // Each copy is narrowed to cymeto-tun traffic from the selected processes and
                    // sits ahead of the original rules, so those processes keep the original
                    // routing.
                    rule["inboundTag"]=new JsonArray("cymeto-tun");
                    rule["process"]=new JsonArray([.. processesList.Select(v=>JsonValue.Create(v))]);rawRules.Insert(i++,rule);
                }
                var selectedRule=new JsonObject{["type"]="field",["inboundTag"]=new JsonArray("cymeto-tun"),["process"]=new JsonArray([.. processesList.Select(v=>JsonValue.Create(v))])};
                // Selected-process traffic that matches no copied rule goes to the same target as
                // the DNS backup rule.
                foreach(var k in new[]{"outboundTag","balancerTag"})if(dnsBackupRule[k]is{}node)selectedRule[k]=node.DeepClone();
                rawRules.Insert(i++,selectedRule);
            }
            // Placed after the selected-process rules, this sends all other cymeto-tun traffic
            // direct, so unselected applications never reach the original rules.
            rawRules.Insert(i,new JsonObject{["type"]="field",["inboundTag"]=new JsonArray("cymeto-tun"),["outboundTag"]="cymeto-user-direct"});
        }
        // Domain rules need the destination name, so tun inbounds get routeOnly sniffing of HTTP,
        // TLS and QUIC, which replaces any existing sniffing settings.
        if(domains.Length>0&&config["inbounds"]is JsonArray inbounds)foreach(var inbound in inbounds.OfType<JsonObject>().Where(o=>Subscription.Text(o,"tag","")=="cymeto-tun"))inbound["sniffing"]=new JsonObject{["enabled"]=true,["routeOnly"]=true,["destOverride"]=new JsonArray("http","tls","quic")};
        return config;
    }
}
