/*
 * Native helpers for the shell: the window's input-method context (imm32), the first connected
 * XInput game pad with its buttons and battery, and the current display mode (user32). When a
 * native library or one of its entry points is absent, each call gives the neutral answer (-1, 0,
 * a zero handle or (0,0,0)), so that the callers take their own no-device branches.
 */
using System.Runtime.InteropServices;

namespace CyneRen;

internal static class VPlusNative
{
    private const int XUserMaxCount = 4, ErrorSuccess = 0, ENUM_CURRENT_SETTINGS = -1;
    private const byte BatteryDevTypeGamepad = 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct XInputState
    {
        public uint PacketNumber;
        public ushort Buttons;
        public byte LeftTrigger, RightTrigger;
        public short ThumbLX, ThumbLY, ThumbRX, ThumbRY;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XInputBatteryInformation
    {
        public byte BatteryType, BatteryLevel;
    }

    /// <summary>DEVMODEW as EnumDisplaySettingsW fills it for a display device.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public ushort SpecVersion, DriverVersion, Size, DriverExtra;
        public uint Fields;
        public int PositionX, PositionY;
        public uint DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public ushort LogPixels;
        public uint BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public uint IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }

    [DllImport("imm32.dll", EntryPoint = "ImmGetContext")] private static extern IntPtr NativeImmGetContext(IntPtr hWnd);
    [DllImport("imm32.dll", EntryPoint = "ImmAssociateContext")] private static extern IntPtr NativeImmAssociateContext(IntPtr hWnd, IntPtr hImc);
    [DllImport("xinput1_4.dll")] private static extern int XInputGetState(int userIndex, out XInputState state);
    [DllImport("xinput1_4.dll")] private static extern int XInputGetBatteryInformation(int userIndex, byte devType, out XInputBatteryInformation information);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool EnumDisplaySettingsW(string? deviceName, int modeNum, ref DevMode devMode);

    public static IntPtr ImmGetContext(IntPtr hWnd) => Call(() => NativeImmGetContext(hWnd), IntPtr.Zero);

    /// <summary>Returns the context that was associated before; a zero context detaches the IME.</summary>
    public static IntPtr ImmAssociateContext(IntPtr hWnd, IntPtr hImc) => Call(() => NativeImmAssociateContext(hWnd, hImc), IntPtr.Zero);

    public static int FirstConnectedPad() => Call(() =>
    {
        for (var i = 0; i < XUserMaxCount; i++)
            if (XInputGetState(i, out _) == ErrorSuccess) return i;
        return -1;
    }, -1);

    /// <summary>The XINPUT_GAMEPAD button bits of the pad, or 0 when it is not connected.</summary>
    public static int Buttons(int pad) => Call(() => XInputGetState(pad, out var state) == ErrorSuccess ? state.Buttons : 0, 0);

    /// <summary>Battery type and level as XInput reports them for the pad itself.</summary>
    public static (int, int) Battery(int pad) => Call(() =>
        XInputGetBatteryInformation(pad, BatteryDevTypeGamepad, out var info) == ErrorSuccess ? (info.BatteryType, info.BatteryLevel) : (0, 0), (0, 0));

    /// <summary>Width, height and refresh rate of the current mode of the primary display.</summary>
    public static (int, int, int) DisplayMode() => Call(() =>
    {
        var mode = new DevMode { Size = (ushort)Marshal.SizeOf<DevMode>() };
        return EnumDisplaySettingsW(null, ENUM_CURRENT_SETTINGS, ref mode) ? ((int)mode.PelsWidth, (int)mode.PelsHeight, (int)mode.DisplayFrequency) : (0, 0, 0);
    }, (0, 0, 0));

    private static T Call<T>(Func<T> call, T neutral)
    {
        try { return call(); }
        catch (DllNotFoundException) { return neutral; }
        catch (EntryPointNotFoundException) { return neutral; }
    }
}
