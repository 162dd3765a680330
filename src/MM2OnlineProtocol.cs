/*
 * Builds the online protocol's JSON messages by hand as strings and parses incoming text into one
 * flat envelope whose field t names the message type. Quote and Ints are the shared helpers that
 * keep strings escaped and numbers culture-free. MM2OnlineBits turns floats into int bit patterns
 * so they can travel in the int arrays f and i.
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Moonmail2 {
public static class MM2OnlineProtocol {
	/// <summary>
	/// This number is sent in hello and also forms the /v path prefix for room URLs.
	/// </summary>
	public const int Version = 3;
	public const int MaxMessageBytes = 4096;
	public const int MaxArenaNameLength = 64;
public const string NetworkCompatibilityId = "moonmail2/spacing66-four/p3";
public const string Protocol2CompatibilityId = "moonmail2/spacing66-four/p2";
public const string PreviousWideCompatibilityId = "moonmail2/0.2.0/p1";
	public const string Leave = @"{""t"":""leave""}";
	public static string Build { get { return NetworkCompatibilityId; } }
	public static string Hello(string build){ return "{\"t\":\"hello\",\"protocol\":"+Version+",\"build\":"+Quote(build)+"}"; }
	/// <summary>
	/// Only the first two crew entries are written, so the array needs at least two.
	/// </summary>
	public static string Crew(CarrierKind[] crew){ return "{\"t\":\"crew\",\"crew\":["+(int)crew[0]+","+(int)crew[1]+"]}"; }
	public static string Setup(string arena,MM2TerrainKind terrain,int seed){ return "{\"t\":\"setup\",\"arena\":"+Quote(arena)+",\"terrain\":"+(int)terrain+",\"seed\":"+seed+"}"; }
	public static string StartMatch(int revision){ return "{\"t\":\"start\",\"revision\":"+revision+"}"; }
	/// <summary>
	/// An empty arena name, or one longer than MaxArenaNameLength, drops the avoid fields and sends a plain
	/// start.
	/// </summary>
	public static string StartMatch(int revision,string avoidArena,MM2TerrainKind avoidTerrain){ if(string.IsNullOrEmpty(avoidArena)||avoidArena.Length>MaxArenaNameLength)return StartMatch(revision); return "{\"t\":\"start\",\"revision\":"+revision+",\"avoidArena\":"+Quote(avoidArena)+",\"avoidTerrain\":"+(int)avoidTerrain+"}"; }
	/// <summary>
	/// For example, owners {0,1,0,1} gives {"t":"teams","owners":[0,1,0,1]}, and a null array gives
	/// an empty list.
	/// </summary>
	public static string Teams(int[] owners){ var b=new StringBuilder("{\"t\":\"teams\""); Ints(b,"owners",owners); return b.Append('}').ToString(); }
	public static string Ping(int n){ return "{\"t\":\"ping\",\"n\":"+n+"}"; }
	public static string Done(int match){ return "{\"t\":\"done\",\"match\":"+match+"}"; }
	public static string Rematch(int match){ return "{\"t\":\"rematch\",\"match\":"+match+"}"; }
	/// <summary>
	/// The next, side and over fields are appended only when over is zero or more. For example,
	/// Act("fire",5,3,null,null) yields
	/// {"t":"act","k":"fire","seq":5,"turn":3,"unit":0,"match":1,"f":[],"i":[]}.
	/// </summary>
	public static string Act(string kind,int seq,int turn,int[] f,int[] i,int next=0,int side=0,int over=-1,int unit=0,int match=1){
		var b=new StringBuilder(256); b.Append("{\"t\":\"act\",\"k\":\"").Append(kind).Append("\",\"seq\":").Append(seq).Append(",\"turn\":").Append(turn);
		b.Append(",\"unit\":").Append(unit).Append(",\"match\":").Append(match);
		Ints(b,"f",f);Ints(b,"i",i);
		if(over>=0)b.Append(",\"next\":").Append(next).Append(",\"side\":").Append(side).Append(",\"over\":").Append(over);
		return b.Append('}').ToString();
	}
	/// <summary>
	/// Uses the invariant culture so digits and the minus sign never follow the player's locale.
	/// </summary>
	static void Ints(StringBuilder s,string name,int[] values){s.Append(",\"").Append(name).Append("\":[");if(values!=null)for(int i=0;i<values.Length;i++){if(i>0)s.Append(',');s.Append(values[i].ToString(System.Globalization.CultureInfo.InvariantCulture));}s.Append(']');}
	static string Quote(string value){var s=new StringBuilder(value.Length+2);s.Append('"');foreach(char c in value){if(c=='"'||c=='\\')s.Append('\\').Append(c);else if(c<32||c>126)s.Append("\\u").Append(((int)c).ToString("x4"));else s.Append(c);}return s.Append('"').ToString();}
/// <summary>
/// Returns null for empty input, text over 65536 characters, malformed JSON, or a message with no
/// type.
/// </summary>
public static MM2OnlineWire Parse(string json){ if(string.IsNullOrEmpty(json)||json.Length>65536)return null; try{var w=JsonUtility.FromJson<MM2OnlineWire>(json);return w!=null&&!string.IsNullOrEmpty(w.t)?w:null;}catch(Exception){return null;}}
}

// Flat Unity-serializable envelope. Numeric arrays preserve every float bit exactly (Unity
// JSON cannot round-trip NaN/Infinity as numbers), including NaN, Infinity and -0.
[Serializable] public sealed class MM2OnlineWire {
	/// <summary>
	/// These fields are a union over every message type, and fields absent from a message keep
	/// their defaults of 0, false or null.
	/// </summary>
	public string t,k,code,reason,message,arena,build,phase;
	public int players,capacity,revision,unit,owner,aliveMask,seq,turn,from,seat,next,side,over,terrain,seed,protocol,n,first,match,by;
	public int[] owners,waiting,f,i,crew,crewA,crewB;
	public MM2OnlineParticipant[] participants;
	public bool peer,present,ready,dup,locked,open,canStart,rematch,stale;
	public long expiresAt;
}

[Serializable] public sealed class MM2OnlineParticipant { public int seat, order, team; public bool ready; }

/// <summary>
/// Copies the raw bits both ways, so 1.0f becomes 1065353216, and To restores exactly the same
/// float.
/// </summary>
public static class MM2OnlineBits { public static int Of(float value){return BitConverter.ToInt32(BitConverter.GetBytes(value),0);} public static float To(int bits){return BitConverter.ToSingle(BitConverter.GetBytes(bits),0);} }
}
