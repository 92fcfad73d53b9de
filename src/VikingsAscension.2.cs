/*
 * Adds admin console commands that change a player's level or reset or recalculate their
 * character, running them on the server and the target's client over Valheim RPCs. A command typed
 * in the console is parsed by Send, then checked by ServerCommand, either directly on a listen
 * host or after the client sends it to the server. ServerCommand resolves the player name. For a
 * remote target it stores a pending request in AdminRequests and sends an apply RPC. The target
 * applies the change and returns its new level, which ServerResult matches to the request before a
 * reply goes back to the admin. Tick must be called regularly on the server so unanswered requests
 * or requests to departed peers expire and are reported as failed.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
[assembly: AssemblyVersion("1.0.4")]
namespace VikingsAscension{
/// <summary>
/// Registers the command RPCs on every new connection, so each peer's handlers exist before any
/// command can arrive.
/// </summary>
[HarmonyPatch(typeof(ZNet),"OnNewConnection")]
static class AscensionAdminConnection{[HarmonyPostfix]static void Postfix(ZNetPeer peer)=>AscensionAdmin.Register(peer);}
[HarmonyPatch(typeof(Terminal),"InitTerminal")]
static class AscensionAdminTerminal
{
/// <summary>
/// The description key drops the leading "va_", so "va_level_add" looks up
/// "$va_cmd_desc_level_add".
/// </summary>
[HarmonyPostfix]
static void Postfix(){foreach(string command in AscensionAdmin.Commands)new Terminal.ConsoleCommand(command,AscensionKit.L("$va_cmd_desc_"+command.Substring(3)),AscensionAdmin.Send);}
}
static class AscensionAdmin
{
const string RpcCommand="VAsc_Admin_Command";
const string RpcApply="VAsc_Admin_Apply_2";
const string RpcResult="VAsc_Admin_Result_2";
const string RpcMessage="VAsc_Admin_Message";
static readonly AdminRequests Requests=new AdminRequests();
internal static readonly string[] Commands=["va_level_add","va_level_remove","va_level_set","va_character_reset","va_character_recalculate"];
/// <summary>
/// Admin id meaning the host's own console, so replies are printed locally instead of sent to a
/// peer.
/// </summary>
const long Local=0;
static string L(string key,params string[] words)=>AscensionKit.L(key,words);
internal static void Register(ZNetPeer peer)
{
if(ZNet.instance.IsServer()){
// Admin rights are checked on each call from the socket's host name, not once at connection time.
peer.m_rpc.Register<ZPackage>(RpcCommand,(rpc,package)=>ServerCommand(peer.m_uid,IsAdmin(rpc),package));
peer.m_rpc.Register<ZPackage>(RpcResult,(rpc,package)=>ServerResult(peer,package));
}
else
{
peer.m_rpc.Register<ZPackage>(RpcApply,(rpc,package)=>ClientApply(rpc,package));
// Messages are only shown when they come over the server's own RPC.
peer.m_rpc.Register<ZPackage>(RpcMessage,(rpc,package)=>{if(ZNet.instance.GetServerRPC()==rpc)ClientMessage(package);});
}
}
static bool IsAdmin(ZRpc rpc)=>ZNet.instance&&ZNet.instance.ListContainsId(ZNet.instance.m_adminList,rpc.GetSocket().GetHostName());
internal static void Send(Terminal.ConsoleEventArgs args)
{
ZNet world=ZNet.instance;
if(!world){Print(L("$va_cmd_noworld"));return;}
if(!TryParseCommand(args.Args,out string mode,out string targetName,out int amount))
{Print(L(IsCharacterMode(Mode(args[0]))?"$va_cmd_character_usage":"$va_cmd_usage",args[0]));return;}
ZPackage package=new ZPackage();package.Write(mode);package.Write(targetName);package.Write(amount);
// The package is rewound after writing so ServerCommand reads it from the start, as a received
// package would be read.
if(world.IsServer()){package.SetPos(0);ServerCommand(Local,true,package);}
else world.GetServerRPC()?.Invoke(RpcCommand,[package]);
}
static string Mode(string command)=>command switch
{
"va_level_add"=>"add",
"va_level_remove"=>"remove",
"va_level_set"=>"set",
"va_character_reset"=>"reset",
"va_character_recalculate"=>"recalculate",
_=>""
};
static bool IsCharacterMode(string mode)=>mode=="reset"||mode=="recalculate";
/// <summary>
/// For example "va_level_add Big Erik 5" gives mode "add", name "Big Erik" and amount 5. Character
/// modes take every word after the command as the name and leave amount at 0, which
/// IsValidOperation requires for them.
/// </summary>
static bool TryParseCommand(string[] arguments,out string mode,out string name,out int amount)
{
mode=arguments.Length==0?"":Mode(arguments[0]);name="";amount=0;
if(mode.Length==0||arguments.Length<2)return false;
if(IsCharacterMode(mode)){name=string.Join(" ",arguments.Skip(1));return !string.IsNullOrWhiteSpace(name);}
if(arguments.Length<3||!int.TryParse(arguments[arguments.Length-1],out amount))return false;
name=string.Join(" ",arguments.Skip(1).Take(arguments.Length-2));return !string.IsNullOrWhiteSpace(name);
}
static bool IsValidOperation(string mode,int amount,int maximumLevel)=>mode switch
{
"add" or "remove"=>amount>=1&&amount<=1000,
"set"=>amount>=1&&amount<=maximumLevel,
"reset" or "recalculate"=>amount==0,
_=>false
};
static void ServerCommand(long admin,bool isAdmin,ZPackage package)
{
if(!isAdmin){Reply(admin,"$va_cmd_notadmin");return;}
// Oversized packages or packages with trailing bytes are dropped without any reply.
if(package.Size()>1024)return;
string mode=package.ReadString(),name=package.ReadString().Trim();int amount=package.ReadInt();
if(package.GetPos()!=package.Size())return;
// Used only to show the allowed upper bound in the error message: the level cap for "set", 1000
// for add and remove.
int maximumLevel=mode=="set"?AscensionPlugin.Experience.MaxLevel:1000;
if(!IsValidOperation(mode,amount,AscensionPlugin.Experience.MaxLevel)||name.Length==0||name.Length>64)
{
if(IsCharacterMode(mode))ReplyFailed(admin,name,mode);
else Reply(admin,"$va_cmd_invalid",maximumLevel.ToString());
return;
}
List<KeyValuePair<string,ZNetPeer>> targets=Targets();
// An exact case-insensitive name wins first. Otherwise names are matched by prefix, so "er"
// matching both "Erik" and "Eric" is reported as ambiguous rather than guessed.
List<KeyValuePair<string,ZNetPeer>> matches=targets.Where(target=>string.Equals(target.Key,name,StringComparison.OrdinalIgnoreCase)).ToList();
if(matches.Count==0)matches=targets.Where(target=>target.Key.StartsWith(name,StringComparison.OrdinalIgnoreCase)).ToList();
if(matches.Count==0){Reply(admin,"$va_cmd_notfound",name);return;}
if(matches.Count>1){Reply(admin,"$va_cmd_ambiguous",string.Join(", ",matches.Select(match=>match.Key)));return;}
KeyValuePair<string,ZNetPeer> target=matches[0];
// A null peer marks the host's own player, which is changed in place with no request round trip.
if(target.Value==null){int level=Apply(mode,amount);ReplyResult(admin,target.Key,mode,level);return;}
string id=Requests.Add(admin,target.Value,target.Key,mode,DateTime.UtcNow);
// An empty id means the pending table is full at 256 entries.
if(id.Length==0){ReplyFailed(admin,target.Key,mode);return;}
ZPackage apply=new ZPackage();apply.Write(id);apply.Write(mode);apply.Write(amount);
target.Value.m_rpc.Invoke(RpcApply,[apply]);Reply(admin,"$va_cmd_sent",target.Key);
}
static List<KeyValuePair<string,ZNetPeer>> Targets()
{
List<KeyValuePair<string,ZNetPeer>> values=new List<KeyValuePair<string,ZNetPeer>>();
foreach(ZNetPeer peer in ZNet.instance.GetConnectedPeers())if(!string.IsNullOrEmpty(peer.m_playerName))values.Add(new KeyValuePair<string,ZNetPeer>(peer.m_playerName,peer));
Player local=Player.m_localPlayer;
// On a listen host the local player is not among connected peers, so it is added with a null peer.
if(!ZNet.instance.IsDedicated()&&local)values.Add(new KeyValuePair<string,ZNetPeer>(local.GetPlayerName(),null));
return values;
}
static void ServerResult(ZNetPeer peer,ZPackage package)
{
// The result is accepted only while this peer is still the registered peer for its uid. The
// reported level must also fall within 0 to the level cap.
if(ZNet.instance.GetPeer(peer.m_uid)!=peer||package.Size()>128)return;
string id=package.ReadString();int level=package.ReadInt();
if(package.GetPos()!=package.Size()||level<0||level>AscensionPlugin.Experience.MaxLevel||!Requests.Complete(id,peer,DateTime.UtcNow,out AdminRequest request))return;
ReplyResult(request.Admin,request.Name,request.Mode,level);
}
internal static void Tick()
{
if(!ZNet.instance||!ZNet.instance.IsServer()){Requests.Clear();return;}
// A request is reported as failed once it passes its deadline or its peer is no longer ready or no
// longer the current peer for its uid.
foreach(AdminRequest request in Requests.Expire(DateTime.UtcNow,value=>value is ZNetPeer peer&&peer.IsReady()&&ZNet.instance.GetPeer(peer.m_uid)==peer))ReplyFailed(request.Admin,request.Name,request.Mode);
}
internal static void Clear()=>Requests.Clear();
static void ClientApply(ZRpc rpc,ZPackage package)
{
if(ZNet.instance.GetServerRPC()!=rpc||package.Size()>128)return;
string id=package.ReadString(),mode=package.ReadString();int amount=package.ReadInt();
// A valid id is exactly 32 characters, the length of the GUID "N" format produced by
// AdminRequests.Add.
if(package.GetPos()!=package.Size()||id.Length!=32||!IsValidOperation(mode,amount,AscensionPlugin.Experience.MaxLevel))return;
int level=Apply(mode,amount);ZPackage reply=new ZPackage();reply.Write(id);reply.Write(level);rpc.Invoke(RpcResult,[reply]);
}
/// <summary>
/// Returns the resulting level, or 0 when a reset or recalculate cannot run. For example, a current
/// level of 10 with "remove 3" calls SetLevel(7).
/// </summary>
static int Apply(string mode,int amount)
{
if(mode=="reset"){if(!AscensionProgression.ResetCharacter())return 0;Print(L("$va_cmd_character_reset_applied"));return AscensionProgression.Level;}
if(mode=="recalculate"){if(!AscensionProgression.Ready)return 0;AscensionProgression.Reload();AscensionUI.Rebuild();Print(L("$va_cmd_character_recalculate_applied"));return AscensionProgression.Level;}
int current=AscensionProgression.Level;
int result=AscensionProgression.SetLevel(mode=="add"?current+amount:mode=="remove"?current-amount:amount);
if(result>0&&MessageHud.instance)MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,L("$va_cmd_changed",result.ToString()),0,null,false,true);
return result;
}
static void ReplyResult(long admin,string name,string mode,int level)
{
// A level of zero or below is treated as failure, covering Apply returning 0 and any non-positive
// SetLevel result.
if(level<=0){ReplyFailed(admin,name,mode);return;}
if(mode=="reset")Reply(admin,"$va_cmd_character_reset_done",name);
else if(mode=="recalculate")Reply(admin,"$va_cmd_character_recalculate_done",name,level.ToString());
else Reply(admin,"$va_cmd_done",name,level.ToString());
}
static void ReplyFailed(long admin,string name,string mode)=>Reply(admin,IsCharacterMode(mode)?"$va_cmd_character_failed":"$va_cmd_failed",name);
static void Reply(long admin,string key,params string[] words)
{
if(admin==Local){Print(L(key,words));return;}
ZNetPeer peer=ZNet.instance.GetPeer(admin);if(peer==null)return;
// Sent as key, word count and words, the layout ClientMessage reads back. A reply to a peer that
// has disconnected is dropped.
ZPackage package=new ZPackage();package.Write(key);package.Write(words.Length);foreach(string word in words)package.Write(word);
peer.m_rpc.Invoke(RpcMessage,[package]);
}
static void ClientMessage(ZPackage package)
{
// Only this mod's command keys with at most four words are printed, so a message cannot trigger
// arbitrary localisation keys.
string key=package.ReadString();int count=package.ReadInt();if(!key.StartsWith("$va_cmd_")||count<0||count>4)return;
string[] words=new string[count];for(int index=0;index<count;index++)words[index]=package.ReadString();
Print(L(key,words));
}
static void Print(string text){if(Console.instance)Console.instance.Print(text);}
}
sealed class AdminRequests
{
readonly Dictionary<string,AdminRequest> _pending=new Dictionary<string,AdminRequest>();
/// <summary>
/// Each request expires 30 seconds after it is added. At most 256 can be pending, and an empty id
/// is returned when full.
/// </summary>
internal string Add(long admin,object peer,string name,string mode,DateTime now){if(_pending.Count>=256)return "";string id=Guid.NewGuid().ToString("N");_pending.Add(id,new AdminRequest{Admin=admin,Peer=peer,Name=name,Mode=mode,Expires=now.AddSeconds(30)});return id;}
/// <summary>
/// A mismatched peer or an expired entry is rejected but left in place, and Expire removes it
/// later.
/// </summary>
internal bool Complete(string id,object peer,DateTime now,out AdminRequest request){if(!_pending.TryGetValue(id,out request)||request.Peer!=peer){request=null;return false;}if(request.Expires<=now){request=null;return false;}_pending.Remove(id);return true;}
/// <summary>
/// Stale entries are collected into a list before removal so the dictionary is not changed while it
/// is being enumerated.
/// </summary>
internal List<AdminRequest> Expire(DateTime now,Func<object,bool> online){List<KeyValuePair<string,AdminRequest>> stale=_pending.Where(pair=>pair.Value.Expires<=now||!online(pair.Value.Peer)).ToList();foreach(KeyValuePair<string,AdminRequest> pair in stale)_pending.Remove(pair.Key);return stale.Select(pair=>pair.Value).ToList();}
internal void Clear()=>_pending.Clear();
}
sealed class AdminRequest
{
/// <summary>
/// Admin peer uid, or 0 for the host console.
/// </summary>
internal long Admin;
/// <summary>
/// Compared by reference against the peer that answers, so a result from any other peer is
/// rejected.
/// </summary>
internal object Peer;
internal string Name="",Mode="";
internal DateTime Expires;
}
}
