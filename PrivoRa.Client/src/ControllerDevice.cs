using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using PrivoRa.Shared;

namespace PrivoRa.Client;

/// <summary>Physical button bits returned by XInput, independent of UI or gameplay context.</summary>
[Flags]
internal enum ControllerButtons : uint
{
    None,
    Up = 0x0001,
    Down = 0x0002,
    Left = 0x0004,
    Right = 0x0008,
    Start = 0x0010,
    Back = 0x0020,
    LeftStick = 0x0040,
    RightStick = 0x0080,
    LeftShoulder = 0x0100,
    RightShoulder = 0x0200,
    A = 0x1000,
    B = 0x2000,
    X = 0x4000,
    Y = 0x8000,
    /// <summary>
    /// Triggers are analog in XInput; these bits sit above the 16-bit button word and are set from
    /// the trigger threshold.
    /// </summary>
    LeftTrigger = 1 << 16,
    RightTrigger = 1 << 17
}

/// <summary>
/// Physical input for one player; this type only answers “which buttons and sticks are held?”.
/// </summary>
internal readonly record struct ControllerState(
    ControllerButtons Buttons,
    Vector2 Movement,
    Vector2 Cursor)
{
    public bool IsNeutral => Buttons == ControllerButtons.None &&
        Movement == Vector2.Zero && Cursor == Vector2.Zero;

    public bool Held(ControllerButtons button) => (Buttons & button) != 0;

    /// <summary>
    /// Angle is measured clockwise from up in eighth turns and wrapped into 0-7, so straight up is
    /// 0 and straight right is 2.
    /// </summary>
    public MapDirection? Direction => Movement == Vector2.Zero
        ? null
        : (MapDirection)(((int)MathF.Round(MathF.Atan2(Movement.X, -Movement.Y) / (MathF.PI / 4)) + 8) % 8);

    /// <summary>
    /// Running starts at 65% stick deflection, compared squared to avoid a square root.
    /// </summary>
    public bool Run => Movement.LengthSquared() >= 0.65f * 0.65f;

    public static Vector2 NormalizeStick(short x, short y, int deadZone)
    {
        // Y is negated so screen-down is positive. Output rescales the live range past the dead
        // zone to 0-1, keeping direction.
        var value = new Vector2(x, -y);
        var length = value.Length();
        return length <= deadZone
            ? Vector2.Zero
            : value / length * Math.Clamp((length - deadZone) / (short.MaxValue - deadZone), 0, 1);
    }
}

/// <summary>
/// Requires a neutral packet after an external owner becomes responsible for input.
/// Opening a shared menu therefore cannot convert a held button into movement, attack,
/// or dialogue progression for the world behind it.
/// </summary>
internal sealed class ControllerInputGate
{
    private bool _armed;

    public ControllerState Read(ControllerState? state, bool active)
    {
        if (!active || state is not { } value)
        {
            Reset();
            return default;
        }
        // After any reset, input stays suppressed until one fully neutral state is seen, so a
        // button held across the handoff never acts.
        if (!_armed)
        {
            _armed = value.IsNeutral;
            return default;
        }
        return value;
    }

    public void Reset() => _armed = false;
}

/// <summary>
/// Polls the first connected XInput player without retaining a native handle,
/// using the XInput 1.4 API directly.
/// </summary>
internal sealed class ControllerDevice
{
    private const int DeadZone = 7849;
    private const int ActionDeadZone = 8689;
    private const int TriggerThreshold = 30;
    /// <summary>
    /// Null means no player slot is attached; only then do the once-per-second probe rules apply.
    /// </summary>
    private uint? _playerIndex;
    private long _nextProbe;

    public ControllerState? Poll()
    {
        if (_playerIndex is { } index)
        {
            if (XInputGetState(index, out var captured) == 0)
            {
                return Convert(captured.Gamepad);
            }
            // XInput exposes four static player slots and has no unplug/plug notification.
            // Probing an absent slot every frame is needlessly expensive; retry once per second.
            _playerIndex = null;
            _nextProbe = Stopwatch.GetTimestamp() + Stopwatch.Frequency;
            return null;
        }
        var now = Stopwatch.GetTimestamp();
        if (now < _nextProbe)
        {
            return null;
        }
        _nextProbe = now + Stopwatch.Frequency;
        for (uint candidate = 0; candidate < 4; candidate++)
        {
            if (XInputGetState(candidate, out var captured) == 0)
            {
                _playerIndex = candidate;
                return Convert(captured.Gamepad);
            }
        }
        return null;
    }

    private static ControllerState Convert(NativeGamepad pad)
    {
        // The XInput button word maps directly onto the enum's low 16 bits.
        var buttons = (ControllerButtons)pad.Buttons;
        if (pad.LeftTrigger > TriggerThreshold)
        {
            buttons |= ControllerButtons.LeftTrigger;
        }
        if (pad.RightTrigger > TriggerThreshold)
        {
            buttons |= ControllerButtons.RightTrigger;
        }
        return new(
            buttons,
            ControllerState.NormalizeStick(pad.LeftX, pad.LeftY, DeadZone),
            ControllerState.NormalizeStick(pad.RightX, pad.RightY, ActionDeadZone));
    }

    [DllImport("xinput1_4.dll", ExactSpelling = true)]
    private static extern uint XInputGetState(uint playerIndex, out NativeState state);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeGamepad
    {
        public ushort Buttons;
        public byte LeftTrigger;
        public byte RightTrigger;
        public short LeftX;
        public short LeftY;
        public short RightX;
        public short RightY;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeState
    {
        public uint PacketNumber;
        public NativeGamepad Gamepad;
    }
}
