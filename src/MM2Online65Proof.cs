/*
 * Drives one real online match end to end, and only when the game was launched with the opt-in
 * flag. The host opens a room and a guest joins by code. Both wait for the wanted head count and
 * check that joining alone never starts the match. Then the host starts, the setup is recorded,
 * and the harness fires shots on owned turns and tries to fire on other seats' turns. Progress is
 * saved as JSON after each milestone. CheckFailure and Fail share the deadline and the done flag,
 * so the first failure or completion ends all further checks.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Moonmail2 {
public sealed class MM2Online65Proof : MonoBehaviour {
	public const string Flag = "--mm2-online-proof65";
	[Serializable] sealed class Turn { public int turn, unit, owner, side, windLevel, shots; public float wind; public bool local; }
	[Serializable] sealed class Report {
		public string platform, role, code, arena, output;
		public bool passed, complete, manualStart, waitingStayedLobby;
		public int players, seat, seed, terrain, localShots, remoteShots, rejectedInput, acks, corrections;
		public int[] owners, crew; public Vector3[] initialSpawns; public int initialTerrainHash;
		public string build = MM2OnlineProtocol.Build; public string error = "";
		public System.Collections.Generic.List<Turn> turns = new System.Collections.Generic.List<Turn>();
	}
	/// <summary>
	/// The deadline is set in Start to 240 real seconds after launch, and lastTurn and lastShots
	/// record what the shot loop has already counted.
	/// </summary>
	MM2Menu menu; MM2Duel duel; Report report = new Report(); string root; int wanted, shots, lastShots, lastTurn; float deadline; bool done;
	/// <summary>
	/// Returns the token after flag k, or the fallback when the flag is absent or is the last
	/// argument.
	/// </summary>
	static string Arg(string k,string fallback=null){var a=MM2LaunchArgs.All;int i=Array.IndexOf(a,k);return i<0||i+1>=a.Length?fallback:a[i+1];}
	/// <summary>
	/// Runs once after the first scene loads, and DontDestroyOnLoad keeps the harness alive across
	/// scene changes.
	/// </summary>
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Attach(){if(!MM2LaunchArgs.Has(Flag))return;var o=new GameObject("Online65 opt-in proof");DontDestroyOnLoad(o);o.AddComponent<MM2Online65Proof>();}
	/// <summary>
	/// The defaults are the guest role, two people, four shots and a folder under persistent data.
	/// </summary>
	void Start(){root=Path.Combine(Arg("--mm2-capture-output",Application.persistentDataPath),"online-proof65");Directory.CreateDirectory(root);report.output=root;report.platform=Application.platform.ToString();report.role=Arg("--mm2-online-role","guest");int.TryParse(Arg("--mm2-online-people","2"),out wanted);int.TryParse(Arg("--mm2-online-shots","4"),out shots);deadline=Time.realtimeSinceStartup+240;StartCoroutine(Run());}
	void Save(){File.WriteAllText(Path.Combine(root,"RESULT-ONLINE65.json"),JsonUtility.ToJson(report,true));}
	/// <summary>
	/// Batch mode renders no frame, so it skips capture, and waiting for the end of frame grabs a
	/// fully drawn screen.
	/// </summary>
	IEnumerator Capture(string name){if(Application.isBatchMode)yield break;yield return new WaitForEndOfFrame();var t=ScreenCapture.CaptureScreenshotAsTexture();if(t){File.WriteAllBytes(Path.Combine(root,name+".png"),t.EncodeToPNG());Destroy(t);}}
	/// <summary>
	/// Waits for the menu and for at least three seconds of real time before touching any UI.
	/// </summary>
	IEnumerator Run(){while((menu=FindFirstObjectByType<MM2Menu>())==null||Time.realtimeSinceStartup<3)yield return null;duel=menu.GetComponent<MM2Duel>();AudioListener.volume=0;
		// A guest code must pass Normalize's check digit, or the run fails before any connection
		// attempt.
		if(report.role=="host")menu.OpenOnline();else{string code=Arg("--mm2-online-code");if(MM2OnlineCode.Normalize(code)==null){Fail("A valid exact room code is required.");yield break;}menu.OpenInvite(code);}
		while(!menu.Online.Connected){if(CheckFailure())yield break;yield return null;}report.code=menu.Online.YourCode;report.seat=menu.Online.LocalSeat;Save();
		while(menu.Online.Players!=wanted||!menu.Online.CanStart){if(CheckFailure())yield break;yield return null;}
		// The lobby is held for six seconds on the host and three on the guest, and if MatchReady
		// turns true inside that window, a join has started the match on its own.
		float hold=Time.realtimeSinceStartup+(report.role=="host"?6:3);while(Time.realtimeSinceStartup<hold){if(CheckFailure())yield break;if(menu.Online.MatchReady){Fail("Join unexpectedly started the match.");yield break;}yield return null;}report.waitingStayedLobby=true;yield return Capture("65-online-lobby");
		if(report.role=="host"){
			// In a four-player room, the owners of seats 1 and 2 are swapped, and the run waits
			// until LobbyRevision moves off the value read before SetTeams.
			if(MM2LaunchArgs.Has("--mm2-online-swap")&&wanted==4){int[] o=(int[])menu.Online.Owners.Clone();(o[1],o[2])=(o[2],o[1]);int rev=menu.Online.LobbyRevision;menu.Online.SetTeams(o);while(menu.Online.LobbyRevision==rev){if(CheckFailure())yield break;yield return null;}yield return Capture("65-online-teams-edited");}
			report.manualStart=menu.Online.StartMatch();if(!report.manualStart){Fail("Host Start refused locally.");yield break;}
		}else while(!menu.Online.MatchReady){if(CheckFailure())yield break;yield return null;}
		while(menu.Current!=MM2Menu.Page.Playing){if(CheckFailure())yield break;yield return null;}
		var s=menu.Online;report.players=s.Players;report.owners=(int[])s.Owners.Clone();report.seed=duel.Seed;report.arena=s.ArenaId;report.terrain=(int)s.Terrain;report.crew=new int[4];for(int i=0;i<4;i++)report.crew[i]=(int)duel.KindOf(i);
		report.initialSpawns=new Vector3[4];for(int i=0;i<4;i++)report.initialSpawns[i]=duel.CarrierPosition(i);
		// Reads the non-public terrain hash through reflection so the initial terrain can be
		// compared across machines.
		report.initialTerrainHash=(int)typeof(MM2Duel).GetMethod("NetworkTerrainHash",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(duel,null);
		if(report.players!=wanted||duel.HumanCount!=wanted||duel.Seed!=s.Seed){Fail("Setup population or seed mismatch.");yield break;}
		Save();
		while(duel.TurnNumber<=shots&&!duel.IsFinished){
			if(CheckFailure())yield break;
			// Records each turn once, on its first Ready frame. On a turn this seat doesn't own,
			// Fire must return false, and each refusal counts as a rejected input.
			if(duel.Phase=="Ready"&&lastTurn!=duel.TurnNumber){lastTurn=duel.TurnNumber;bool local=s.OwnerOfUnit(duel.ActivePlayer)==s.LocalSeat;report.turns.Add(new Turn{turn=lastTurn,unit=duel.ActivePlayer,side=duel.ActiveSide,owner=s.OwnerOfUnit(duel.ActivePlayer),windLevel=duel.WindLevel,wind=duel.Wind,local=local,shots=duel.ShotsFired});if(!local){if(duel.Fire()){Fail("A non-owner fired.");yield break;}report.rejectedInput++;}}
			// New shots go to the owner of the last recorded turn; for example, if ShotsFired goes
			// from 2 to 3 after a local turn, localShots rises by 1.
			if(duel.ShotsFired!=lastShots){int delta=duel.ShotsFired-lastShots;if(report.turns.Count>0&&report.turns[report.turns.Count-1].local)report.localShots+=delta;else report.remoteShots+=delta;lastShots=duel.ShotsFired;Save();}
			// On an owned turn it aims with a fixed drag and fires, and a refused owned shot is a
			// failure.
			if(duel.NetworkLocalTurn&&duel.CanAct){duel.SetDragAim(80,.38f);if(!duel.Fire()){Fail("Owned shot refused.");yield break;}}
			yield return null;
		}
		if(CheckFailure())yield break;if(duel.ShotsFired!=lastShots){int delta=duel.ShotsFired-lastShots;if(report.turns[report.turns.Count-1].local)report.localShots+=delta;else report.remoteShots+=delta;}
		// Passing needs at least one local shot, one remote shot and one rejected input, at least
		// `shots` shots and turns, and at least one acknowledged sequence.
		report.acks=s.LastAckedSeq;report.corrections=duel.NetworkCorrections;report.passed=report.localShots>0&&report.remoteShots>0&&report.rejectedInput>0&&duel.ShotsFired>=shots&&report.turns.Count>=shots&&report.acks>0;report.complete=true;done=true;Save();
		yield return Capture("65-online-after-shots");
		Debug.Log("MM2_ONLINE_PROOF65_END "+(report.passed?"PASS":"FAIL")+" seat="+report.seat+" local="+report.localShots+" remote="+report.remoteShots);
		// Waits ten real seconds before leaving the match, and with the exit flag it quits with
		// code 0 on pass and 1 otherwise.
		yield return new WaitForSecondsRealtime(10);menu.OpenMain();if(MM2LaunchArgs.Has("--mm2-proof65-exit"))Application.Quit(report.passed?0:1);
	}
	/// <summary>
	/// Returns false once done is set, and otherwise checks the timeout, then a room that has
	/// ended, then the duel's network end reason.
	/// </summary>
	bool CheckFailure(){if(done)return false;if(Time.realtimeSinceStartup>deadline){Fail("Timed out waiting for the real room or simulation.");return true;}if(menu!=null&&menu.Online!=null&&menu.Online.Ended){Fail(menu.Online.Error);return true;}if(duel!=null&&!string.IsNullOrEmpty(duel.NetworkEndReason)){Fail(duel.NetworkEndReason);return true;}return false;}
	/// <summary>
	/// Marks the report complete and failed, saves it, and returns to the main menu.
	/// </summary>
	void Fail(string message){report.error=message;report.complete=true;report.passed=false;done=true;Save();Debug.LogError("MM2_ONLINE_PROOF65_FAIL "+message);if(menu!=null)menu.OpenMain();if(MM2LaunchArgs.Has("--mm2-proof65-exit"))Application.Quit(1);}
}
}
