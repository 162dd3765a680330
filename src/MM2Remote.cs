/*
 * Turns raw remote frames into per-button state with press and release edges and keyboard-style
 * auto-repeat, and tracks whether the app is active. MM2RemoteInput updates all seven buttons once
 * per frame and derives one-step moves from their repeat pulses.
 */
using UnityEngine;

namespace Moonmail2
{
public struct MM2RemoteButton
{
    public const float RepeatDelay = 0.42f;
    public const float RepeatInterval = 0.14f;

    public bool Held, Pressed, Released;
    public bool Repeat { get; private set; }
    public float HeldFor;
    float nextRepeat;

    public void Update(bool down, float dt)
    {
        Pressed = down && !Held;
        Released = !down && Held;
        Held = down;
        Repeat = false;
        if (!down)
        {
            HeldFor = 0;
            return;
        }
        // A press repeats at once, then after RepeatDelay, then every RepeatInterval; held
        // steadily that is at 0, 0.42, 0.56 and 0.70 s. At most one repeat is reported per update,
        // however large dt is.
        if (Pressed)
        {
            HeldFor = 0;
            nextRepeat = RepeatDelay;
            Repeat = true;
            return;
        }
        HeldFor += Mathf.Max(0f, dt);
        if (HeldFor >= nextRepeat)
        {
            Repeat = true;
            nextRepeat += RepeatInterval;
        }
    }
}

public sealed class MM2RemoteInput
{
    public MM2RemoteButton Up, Down, Left, Right, Select, PlayPause, Back;
    public bool Connected { get; private set; }

    public void Update(MM2RemoteFrame f, float dt)
    {
        Connected = f.Connected;
        bool live = f.Connected;
        // Opposite directions held together cancel to neither, and a disconnected remote reads as
        // every button released.
        Up.Update(live && f.Up && !f.Down, dt);
        Down.Update(live && f.Down && !f.Up, dt);
        Left.Update(live && f.Left && !f.Right, dt);
        Right.Update(live && f.Right && !f.Left, dt);
        Select.Update(live && f.Select, dt);
        PlayPause.Update(live && f.PlayPause, dt);
        Back.Update(live && f.Back, dt);
    }

    public int StepX { get { return Right.Repeat ? 1 : Left.Repeat ? -1 : 0; } }
    public int StepY { get { return Down.Repeat ? 1 : Up.Repeat ? -1 : 0; } }
}

public struct MM2RemoteAppState
{
    bool unfocused, paused;
    public bool Active { get { return !unfocused && !paused; } }

    // While paused, focus syncing is ignored; pause owns its transition.
    public void Focus(bool focused) { unfocused = !focused; }
    /// <summary>
    /// Active needs both not paused and focused.
    /// </summary>
    public void Pause(bool value) { paused = value; }
    public void Sync(bool appFocused) { if (!paused) unfocused = !appFocused; }
}
}
