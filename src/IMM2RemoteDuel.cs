/*
 * Declares the controls a remote duel exposes: read-only turn, player and aim state, plus calls to
 * set aim, move the active unit, fire, save and restore aim, and rematch.
 */
namespace Moonmail2
{
    interface IMM2RemoteDuel
    {
        bool CanAct { get; }
        bool PointerAimHeld { get; }
        bool IsFinished { get; }
        int MatchId { get; }
        int TurnNumber { get; }
        int ActivePlayer { get; }
        float AimDegrees { get; }
        float Power { get; }
        void SetAim(float degrees, float power);
        void MoveActive(float distance);
        bool Fire();
        MM2Duel.AimSnapshot CaptureAim();
        void RestoreAim(MM2Duel.AimSnapshot aim);
        void Rematch();
    }
}
