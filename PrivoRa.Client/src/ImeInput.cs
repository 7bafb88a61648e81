/*
 * Wraps the Windows IMM32 input-method API for one window: turning IME input on or off, reading
 * composition and result text, placing the candidate window and cancelling a composition. All
 * state is static and shared: one context handle, whether this class created it, a cached
 * association state, and a pending refresh time. EnsureContext reuses the window's own context or
 * creates one, and Release destroys only a context it created. ScheduleAssociationRefresh only
 * sets a timestamp; the re-association happens when the caller later invokes
 * ProcessAssociationRefresh, which must therefore be called repeatedly.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace PrivoRa.Client;

internal static class ImeInput
{
    /// <summary>
    /// Milliseconds, measured on the Environment.TickCount64 clock.
    /// </summary>
    private const long AssociationRefreshDelay = 150;
    /// <summary>
    /// These three public values serve both as bits tested in the flags passed to Read and as the
    /// index argument to ImmGetCompositionStringW.
    /// </summary>
    public const int CompositionString = 0x0008;
    public const int CursorPosition = 0x0080;
    public const int ResultString = 0x0800;
    private const int CandidatePosition = 0x0040;
    private const int NotifyCompositionString = 0x15;
    private const int CancelCompositionString = 4;
    private static nint _associatedContext;
    private static long _associationRefreshAt;
    private static bool _associationStateKnown;
    private static bool _isAssociated;
    private static bool _ownsAssociatedContext;

    [DllImport("imm32.dll")]
    private static extern nint ImmGetContext(nint windowHandle);

    [DllImport("imm32.dll")]
    private static extern nint ImmCreateContext();

    [DllImport("imm32.dll")]
    private static extern bool ImmDestroyContext(nint context);

    [DllImport("imm32.dll")]
    private static extern nint ImmAssociateContext(nint windowHandle, nint context);

    [DllImport("imm32.dll")]
    private static extern bool ImmReleaseContext(nint windowHandle, nint context);

    [DllImport("imm32.dll", CharSet = CharSet.Unicode)]
    private static extern int ImmGetCompositionStringW(nint context, int index, nint buffer, int bufferLength);

    [DllImport("imm32.dll")]
    private static extern bool ImmSetCandidateWindow(nint context, in CandidateForm form);

    [DllImport("imm32.dll")]
    private static extern bool ImmNotifyIME(nint context, int action, int index, int value);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    public static void SetAssociated(nint windowHandle, bool associated)
    {
        // The cache is trusted only after a first call; Release clears it, so the next call always
        // applies the state.
        if (_associationStateKnown && _isAssociated == associated)
            return;

        EnsureContext(windowHandle);

        if (associated && _associatedContext != 0)
            ImmAssociateContext(windowHandle, _associatedContext);
        else
            ImmAssociateContext(windowHandle, 0);

        // An explicit change cancels any pending delayed re-association.
        _associationRefreshAt = 0;
        _associationStateKnown = true;
        // Counts as associated only if a context exists, so a failed context leaves the window
        // detached.
        _isAssociated = associated && _associatedContext != 0;
    }

    public static void Associate(nint windowHandle)
    {
        _associationRefreshAt = 0;
        EnsureContext(windowHandle);

        if (_associatedContext == 0)
            return;

        // Detaching before re-attaching re-applies the association even when the cached state
        // already says associated.
        ImmAssociateContext(windowHandle, 0);
        ImmAssociateContext(windowHandle, _associatedContext);
        _associationStateKnown = true;
        _isAssociated = true;
    }

    public static void ScheduleAssociationRefresh()
    {
        _associationRefreshAt = Environment.TickCount64 + AssociationRefreshDelay;
    }

    public static void ProcessAssociationRefresh(nint windowHandle)
    {
        // Zero means no refresh is pending.
        if (_associationRefreshAt == 0 || Environment.TickCount64 < _associationRefreshAt)
            return;

        // The pending refresh is kept while the window is not in the foreground, so a later call
        // retries it.
        if (GetForegroundWindow() != windowHandle)
            return;

        Associate(windowHandle);
    }

    public static void Release(nint windowHandle)
    {
        // A context obtained through ImmGetContext belongs to the window and is not destroyed;
        // only one created here is.
        if (_ownsAssociatedContext)
        {
            ImmAssociateContext(windowHandle, 0);
            ImmDestroyContext(_associatedContext);
        }

        _associatedContext = 0;
        _associationRefreshAt = 0;
        _associationStateKnown = false;
        _isAssociated = false;
        _ownsAssociatedContext = false;
    }

    private static void EnsureContext(nint windowHandle)
    {
        if (_associatedContext != 0)
            return;

        // The handle value is kept after ImmReleaseContext below and is later passed to
        // ImmAssociateContext.
        _associatedContext = ImmGetContext(windowHandle);
        if (_associatedContext != 0)
        {
            ImmReleaseContext(windowHandle, _associatedContext);
            return;
        }

        _associatedContext = ImmCreateContext();
        _ownsAssociatedContext = _associatedContext != 0;
    }

    public static ImeComposition Read(nint windowHandle, int flags)
    {
        nint context = ImmGetContext(windowHandle);
        if (context == 0)
            return new ImeComposition(false, string.Empty, false, string.Empty, 0);

        try
        {
            bool hasResult = (flags & ResultString) != 0;
            bool hasComposition = (flags & CompositionString) != 0;
            string result = hasResult ? ReadString(context, ResultString) : string.Empty;
            string composition = hasComposition ? ReadString(context, CompositionString) : string.Empty;
            // When CursorPosition is set, the call returns the cursor offset instead of copying a
            // string. Otherwise the cursor sits at the end, so composition "abc" gives 3. The
            // clamp keeps any returned value within 0 and the composition length.
            int cursor = (flags & CursorPosition) != 0
                ? ImmGetCompositionStringW(context, CursorPosition, 0, 0)
                : composition.Length;
            cursor = Math.Clamp(cursor, 0, composition.Length);
            return new ImeComposition(hasResult, result, hasComposition, composition, cursor);
        }
        finally
        {
            ImmReleaseContext(windowHandle, context);
        }
    }

    public static void PositionCandidate(nint windowHandle, Point point)
    {
        nint context = ImmGetContext(windowHandle);
        if (context == 0)
            return;

        try
        {
            CandidateForm form = new()
            {
                Style = CandidatePosition,
                CurrentPosition = new NativePoint(point.X, point.Y)
            };

            ImmSetCandidateWindow(context, in form);
        }
        finally
        {
            ImmReleaseContext(windowHandle, context);
        }
    }

    public static void Cancel(nint windowHandle)
    {
        nint context = ImmGetContext(windowHandle);
        if (context == 0)
            return;

        try
        {
            ImmNotifyIME(context, NotifyCompositionString, CancelCompositionString, 0);
        }
        finally
        {
            ImmReleaseContext(windowHandle, context);
        }
    }

    private static string ReadString(nint context, int index)
    {
        // A call with a null buffer and zero length returns the size needed in bytes. That size is
        // UTF-16, so 6 bytes become 3 characters.
        int byteCount = ImmGetCompositionStringW(context, index, 0, 0);
        if (byteCount <= 0)
            return string.Empty;

        nint buffer = Marshal.AllocHGlobal(byteCount);
        try
        {
            int resultByteCount = ImmGetCompositionStringW(context, index, buffer, byteCount);
            // The length comes from the byte count that was actually copied, not from a
            // terminator.
            return resultByteCount > 0 ? Marshal.PtrToStringUni(buffer, resultByteCount / sizeof(char)) ?? string.Empty : string.Empty;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private readonly record struct NativePoint(int X, int Y);

    /// <summary>
    /// Field order must match the native structure that ImmSetCandidateWindow reads; Index and Area
    /// stay zero.
    /// </summary>
    private struct CandidateForm
    {
        public int Index;
        public int Style;
        public NativePoint CurrentPosition;
        public NativeRectangle Area;
    }

    private struct NativeRectangle
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}

/// <summary>
/// When the window has no context, Read returns false flags, empty strings and cursor 0.
/// </summary>
internal readonly record struct ImeComposition(
    bool HasResult,
    string Result,
    bool HasComposition,
    string Composition,
    int Cursor);
