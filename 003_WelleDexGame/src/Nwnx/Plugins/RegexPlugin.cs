using System.Text.Json.Nodes;
using WelleDex.Game.Scripting;
using System;
using System.Text.RegularExpressions;
namespace WelleDex.Game.Nwnx.Plugins;
// NWNX_Regex: patterns compile as ECMAScript first and fall back to .NET syntax; an invalid pattern never
// matches. Match answers a JSON array holding each match's group values.
static class RegexPlugin{
const string P="Regex";
/// <summary>
/// Returns null when neither syntax compiles, and every caller treats null as "never matches".
/// </summary>
static Regex Make(string pattern){try{return new Regex(pattern,RegexOptions.ECMAScript);}catch(ArgumentException){try{return new Regex(pattern);}catch(ArgumentException){return null;}}}
[NwnxFunc("Regex","Search")]
static void Search(NwnxCall n){string input=n.PopString();var re=Make(n.PopString());n.Push(re!=null&&re.IsMatch(input));}
[NwnxFunc("Regex","Replace")]
static void Replace(NwnxCall n){string input=n.PopString();var re=Make(n.PopString());string replacement=n.PopString();bool once=n.PopInt()!=0;
	// "once" replaces only the first match. An invalid pattern returns the input unchanged.
	n.Push(re==null?input:once?re.Replace(input,replacement,1):re.Replace(input,replacement));}
[NwnxFunc("Regex","Match")]
static void Match(NwnxCall n){string input=n.PopString();var re=Make(n.PopString());var all=new JsonArray();
	// Group 0, the whole match, comes first. Groups that did not take part give empty strings.
	if(re!=null)foreach(Match match in re.Matches(input)){var groups=new JsonArray();foreach(Group g in match.Groups)groups.Add(g.Value);all.Add(groups);}
	n.Push(new Scripting.JsonValue(all));}
}
