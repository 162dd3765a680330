using System;
using UnityEngine;

namespace Moonmail2 {
// The secure endpoint deliberately does not live in a versioned source constant or website
// bundle. A signed release/editor may provide Assets/Resources/MM2OnlineService.json
// {"serviceUrl":"wss://..."}; the player-owned environment variable overrides it for
// preview and self-hosted trials. Both forms must be a secure bare WebSocket origin.
public static class MM2OnlineConfig {
	public const string ResourceName="MM2OnlineService";
	public const string EnvironmentVariable="MOONMAIL_ONLINE_URL";
	public const string Argument="--moonmail-online-url=";
	public static bool TryGetServiceUri(out Uri uri,out string error){
		string raw=null;
		// The command-line override takes precedence over both sources below so a tester
		// can always redirect to their own service without rebuilding.
		try{
			// If the argument is repeated, the last occurrence wins.
			foreach(string argument in Environment.GetCommandLineArgs())if(argument.StartsWith(Argument,StringComparison.Ordinal))raw=argument.Substring(Argument.Length);
			// Player-owned environment override precedes the signed resource.
			if(string.IsNullOrEmpty(raw))raw=Environment.GetEnvironmentVariable(EnvironmentVariable);
		}catch(Exception){raw=null;}
		if(string.IsNullOrEmpty(raw)){
			TextAsset signed=Resources.Load<TextAsset>(ResourceName);
			// A resource that is not valid JSON is treated as having no address.
			if(signed!=null){try{raw=JsonUtility.FromJson<FileData>(signed.text)?.serviceUrl;}catch(Exception){raw=null;}}
		}
		if(string.IsNullOrEmpty(raw)){uri=null;error="Online play isn't set up in this build (no service address).";return false;}
		return Validate(raw,out uri,out error);
	}
	public static bool Validate(string text,out Uri uri,out string error){
		uri=null;error="";
		if(!Uri.TryCreate(text.Trim(),UriKind.Absolute,out Uri parsed)){error="The online service address is not a valid URL.";return false;}
		bool local=parsed.IsLoopback;
		// Plain ws is accepted only for loopback hosts.
		if(parsed.Scheme!="wss"&&!(parsed.Scheme=="ws"&&local)){error="The online service must use wss:// (ws:// only for localhost).";return false;}
		// A bare origin parses with AbsolutePath "/", so any path, query, fragment or user info is
		// rejected.
		if(!string.IsNullOrEmpty(parsed.UserInfo)||!string.IsNullOrEmpty(parsed.Query)||!string.IsNullOrEmpty(parsed.Fragment)||parsed.AbsolutePath!="/"){error="The online service address must be a bare origin with no credentials, path or query.";return false;}
		if(parsed.Host.Contains("REPLACE-WITH",StringComparison.OrdinalIgnoreCase)){error="Online play isn't set up in this build (placeholder service address).";return false;}
		uri=parsed;return true;
	}
	public static Uri Rooms(Uri service,string code) => Rooms(service, code, true);
	/// <summary>
	/// A null code gives the room list path, with "?open=0" when open is false. The absolute path
	/// replaces any path on service.
	/// </summary>
	public static Uri Rooms(Uri service,string code,bool open) => new Uri(service,code!=null?"/v"+MM2OnlineProtocol.Version+"/rooms/"+code:open?"/v"+MM2OnlineProtocol.Version+"/rooms":"/v"+MM2OnlineProtocol.Version+"/rooms?open=0");
	/// <summary>
	/// Only ws on loopback maps to http; every other scheme maps to https. A default port is
	/// cleared so it is left out of the URI.
	/// </summary>
	public static Uri HttpOrigin(Uri service){var b=new UriBuilder(service){Scheme=(service.Scheme=="ws"&&service.IsLoopback)?"http":"https",Port=service.IsDefaultPort?-1:service.Port};return b.Uri;}
	/// <summary>
	/// build and exclude are URI-escaped as query values.
	/// </summary>
	public static Uri OpenRooms(Uri service,string build,int protocol,string exclude){string q="/v"+MM2OnlineProtocol.Version+"/open-rooms?build="+Uri.EscapeDataString(build??"")+"&protocol="+protocol;if(!string.IsNullOrEmpty(exclude))q+="&exclude="+Uri.EscapeDataString(exclude);return new Uri(HttpOrigin(service),q);}
	[Serializable] sealed class FileData{public string serviceUrl;}
}
}
