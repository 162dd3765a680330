/*
 * Drives the active unit of an IMM2RemoteDuel from remote buttons: Up and Down aim, Left and Right
 * move, and Select charges a shot that fires on release. Step runs once per frame; a charge
 * remembers the match, turn and unit it began on plus a captured aim, and is cancelled with the
 * aim restored if any of these changes or the turn becomes blocked. Once the duel is finished, an
 * armed Select press starts a rematch after a short delay. MM2RemoteFocus holds the menu focus
 * arithmetic for remote navigation.
 */
using UnityEngine;

namespace Moonmail2
{
public sealed class MM2RemoteGameplay
{
    public const float MinPower = 10f, MaxPower = 100f, ChargeSeconds = 1.6f;
    public const float ArmRelease = 0.06f, AngleStep = 1f, AngleRate = 30f;
    public const float AngleSweepDelay = 0.28f;
    public const float MoveSpeed = 2.5f;
    public const float RematchDelay = 1f;

    public bool Charging { get; private set; }
    public float ChargePower { get; private set; }
    /// <summary>
    /// Maps power 10..100 to 0..1; for example 55 gives 0.5.
    /// </summary>
    public float ChargeFill { get { return Mathf.InverseLerp(MinPower, MaxPower, ChargePower); } }
    public int Shots { get; private set; }
    public string LastCancel { get; private set; } = "";

    bool selectArmed;
    int chargeMatch = -1, chargeTurn = -1, chargeUnit = -1;
    MM2Duel.AimSnapshot saved;
    float finishedFor, releasedFor;

    internal void Cancel(IMM2RemoteDuel duel, string reason)
    {
        // Only a charge in progress is cancelled, and LastCancel keeps the most recent reason.
        if (!Charging) return;
        Charging = false;
        LastCancel = reason;
        // Stop charging without firing and restore the saved aim
        // when the same turn can still act.
        if (duel != null && duel.CanAct && SameTurn(duel))
            duel.RestoreAim(saved);
    }

    bool SameTurn(IMM2RemoteDuel d)
    {
        return d.MatchId == chargeMatch && d.TurnNumber == chargeTurn &&
               d.ActivePlayer == chargeUnit;
    }

    internal void Step(IMM2RemoteDuel duel, MM2RemoteInput input, float dt, bool active)
    {
        // Leaving the inactive state always requires Select to be released for ArmRelease again
        // before a press can fire.
        if (!active || duel == null)
        {
            Cancel(duel, !active ? "inactive" : "no duel");
            selectArmed = false; finishedFor = releasedFor = 0;
            return;
        }
        // Arm after Select has been released for a moment; a press fires
        // only while armed, and every press disarms.
        if (input.Select.Held) releasedFor = 0;
        else
        {
            releasedFor += dt;
            // At 60 frames per second, 0.06 s means about four frames with Select up.
            if (releasedFor >= ArmRelease) selectArmed = true;
        }
        bool fire = selectArmed && input.Select.Pressed;
        if (input.Select.Pressed) selectArmed = false;

        // The turn check runs first so that a charge from a stale turn is reported as "turn"
        // rather than "blocked".
        if (Charging && !SameTurn(duel)) Cancel(duel, "turn");
        if (Charging && (!duel.CanAct || duel.PointerAimHeld))
            // A turn that cannot act or a held touch aim ends the charge.
            Cancel(duel, "blocked");

        if (duel.IsFinished)
        {
            finishedFor += dt;
            // A rematch needs an armed press after the duel has been finished for at least one
            // second.
            if (fire && finishedFor >= RematchDelay) duel.Rematch();
        }
        else
        {
            finishedFor = 0;
            if (!duel.CanAct || duel.PointerAimHeld) return;
            if (Charging && input.PlayPause.Pressed) Cancel(duel, "cancelled");

            // A press nudges the angle by one degree; after 0.28 s held it sweeps at 30 degrees
            // per second, for example 3 degrees in a 0.1 s frame, while the power stays at the
            // current charge or duel value.
            int angleDir = input.Up.Held ? 1 : input.Down.Held ? -1 : 0;
            var held = angleDir > 0 ? input.Up : input.Down;
            float power = Charging ? ChargePower : duel.Power;
            if (angleDir != 0 && held.Pressed)
                duel.SetAim(duel.AimDegrees + angleDir * AngleStep, power);
            else if (angleDir != 0 && held.HeldFor >= AngleSweepDelay)
                duel.SetAim(duel.AimDegrees + angleDir * AngleRate * dt, power);
            int moveDir = input.Right.Held ? 1 : input.Left.Held ? -1 : 0;
            // Movement is locked while charging.
            if (moveDir != 0 && !Charging) duel.MoveActive(moveDir * MoveSpeed * dt);

            if (!Charging && fire)
            {
                // The aim is captured before charging changes the power, so a cancelled or failed
                // shot can restore it.
                saved = duel.CaptureAim();
                chargeMatch = duel.MatchId;
                chargeTurn = duel.TurnNumber;
                chargeUnit = duel.ActivePlayer;
                Charging = true;
                ChargePower = MinPower; LastCancel = "";
                duel.SetAim(duel.AimDegrees, ChargePower);
            }
            else if (Charging && input.Select.Held)
            {
                // Power rises by 90 / 1.6 = 56.25 per second, from 10 to the 100 cap in 1.6 s.
                ChargePower = Mathf.Min(MaxPower, ChargePower + (MaxPower - MinPower) / ChargeSeconds * dt);
                duel.SetAim(duel.AimDegrees, ChargePower);
            }
            else if (Charging && !input.Select.Held)
            {
                duel.SetAim(duel.AimDegrees, ChargePower);
                Charging = false;
                // A shot counts only if Fire succeeds; otherwise the aim from before the charge is
                // put back.
                if (duel.Fire()) Shots++;
                else duel.RestoreAim(saved);
            }
        }
    }
}

public static class MM2RemoteFocus
{
    public enum Online { Field, Connect, Retry }
    public const int MainSettings = 3;

    public static int Main(int focus, int stepY)
    {
        // Main menu focus clamps to 0..3 without wrapping.
        return Mathf.Clamp(focus + stepY, 0, MainSettings);
    }

    public static int Crew(int cursor, int stepX, int stepY, int count = 12)
    {
        // Treats the crew list as rows of four that wrap both ways; for example cursor 1 with one
        // step up gives -3, which wraps to 9 out of 12.
        return ((cursor + stepX + stepY * 4) % count + count) % count;
    }

    public static Online OnlineMove(Online focus, int stepX, int stepY, bool retryOffered)
    {
        // Up jumps to Retry when it is offered, down leaves Retry for Field, and a Retry focus
        // that is no longer offered falls back to Field before the horizontal steps switch between
        // Field and Connect.
        if (stepY < 0 && focus != Online.Retry && retryOffered) return Online.Retry;
        if (stepY > 0 && focus == Online.Retry) return Online.Field;
        if (focus == Online.Retry && !retryOffered) focus = Online.Field;
        if (focus != Online.Retry && stepX > 0) return Online.Connect;
        if (focus != Online.Retry && stepX < 0) return Online.Field;
        return focus;
    }
}
}
