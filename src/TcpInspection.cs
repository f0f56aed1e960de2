/*
 * Gathers the current global TCP settings from a netsh dump and a compact PowerShell JSON object,
 * then merges them into one map of lowercase keys to lowercase values. Either command failing with
 * InvalidOperationException leaves empty text or "{}". Anything not found stays "Unavailable".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FennoRio.TcpTweaker;

public static class TcpInspection
{
    public static readonly Dictionary<string, string> Keys = new()
    {
        ["AutoTuningLevel"]="autotuninglevel", ["ReceiveSideScaling"]="rss", ["ReceiveSegmentCoalescing"]="rsc", ["EcnCapability"]="ecncapability", ["Timestamps"]="timestamps", ["InitialRto"]="initialrto", ["MaxSynRetransmissions"]="maxsynretransmissions", ["NonSackRttResiliency"]="nonsackrttresiliency",["CongestionProvider"]="congestionprovider",["MinRto"]="minrto",["ScalingHeuristics"]="heuristics"
    };
    public static Dictionary<string,string> Read(){
        string dump="";string template="{}";
        try { dump=NetworkService.RunCommand("netsh","interface tcp dump"); } catch(InvalidOperationException) {}
        try { template=CommandRunner.PowerShell("Get-NetTCPSetting -SettingName Internet | Select-Object @{n='congestionprovider';e={$_.CongestionProvider.ToString()}},@{n='minrto';e={$_.MinRtoMs.ToString()}},@{n='heuristics';e={$_.ScalingHeuristics.ToString()}} | ConvertTo-Json -Compress",30000); } catch(InvalidOperationException) {}
        return Parse(dump,template);
    }
    internal static Dictionary<string,string> Parse(string dump,string template){
        var values=RecoveryService.TcpParameters.ToDictionary(p=>p,_=>"Unavailable");
        // Only lines containing the words "set global" are read, and only pairs whose key is
        // already in the map are kept. So "set global rss=enabled foo=1" sets rss to "enabled" and
        // ignores foo.
        foreach(var line in dump.Split('\n').Where(l=>Regex.IsMatch(l,@"\bset\s+global\b",RegexOptions.IgnoreCase))){foreach(Match pair in Regex.Matches(line,@"\b([a-z]+)\s*=\s*([a-zA-Z0-9]+)",RegexOptions.IgnoreCase)){if(values.ContainsKey(pair.Groups[1].Value.ToLowerInvariant())){values[pair.Groups[1].Value.ToLowerInvariant()] = pair.Groups[2].Value.ToLowerInvariant();}}}
        using var doc=JsonDocument.Parse(string.IsNullOrWhiteSpace(template)?"{}":template);
        // These three keys are reset and then filled only from the JSON. A value is accepted only
        // when, lowercased, it is letters and digits alone, so "CUBIC" becomes "cubic". A
        // non-object root or a missing key leaves "Unavailable".
        foreach(var key in new[]{"congestionprovider","minrto","heuristics"}){values[key]="Unavailable";JsonElement v;if(doc.RootElement.ValueKind==JsonValueKind.Object&&doc.RootElement.TryGetProperty(key,out v)){var s=v.ToString().ToLowerInvariant();if(Regex.IsMatch(s,"^[a-z0-9]+$"))values[key]=s;}}
        return values;
    }
    /// <summary>
    /// Integers pass through unchanged. Otherwise a trailing ": n" is checked before a leading "n
    /// (", so "Normal: 4" and "4 (Normal)" both give "4". Anything else is trimmed and lowercased.
    /// </summary>
    internal static string ChoiceToken(string value){if(Regex.IsMatch(value,@"^-?\d+$"))return value;var suffixMatch=Regex.Match(value,@":\s*(-?\d+)\s*$");if(suffixMatch.Success)return suffixMatch.Groups[1].Value;var prefixMatch=Regex.Match(value,@"^(-?\d+)\s*\(");return prefixMatch.Success?prefixMatch.Groups[1].Value:value.Trim().ToLowerInvariant();}
}
