// Stand-in for Unity's screen, display, quality and device types (not Unity): only the members the game calls.
// A virtual 1920x1080 screen at 96 dpi on a display of the same size; settings are held, nothing is shown.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum FullScreenMode
    {
        FullScreenWindow = 1,
        Windowed = 3
    }

    public enum RuntimePlatform
    {
        IPhonePlayer = 8,
        LinuxPlayer = 13,
        tvOS = 31
    }

    public enum ColorSpace
    {
        Gamma = 0,
        Linear = 1
    }

    public enum AnisotropicFiltering
    {
        Disable = 0,
        Enable = 1,
        ForceEnable = 2
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0.0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }

        public override string ToString()
        {
            return width + " x " + height + " @ " + refreshRateRatio.value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "Hz";
        }
    }

    internal static class PlatformHost
    {
        internal const int DefaultWidth = 1920, DefaultHeight = 1080;
        internal static int width, height;
        internal static FullScreenMode fullScreenMode;

        static PlatformHost() { Reset(); }

        // Back to the default screen; like a Unity player, -screen-width / -screen-height /
        // -screen-fullscreen on the command line set the starting window.
        internal static void Reset()
        {
            width = DefaultWidth;
            height = DefaultHeight;
            fullScreenMode = FullScreenMode.FullScreenWindow;
            string[] args = Environment.GetCommandLineArgs();
            int w = IntArg(args, "-screen-width"), h = IntArg(args, "-screen-height"), f = IntArg(args, "-screen-fullscreen");
            if (w > 0) width = w;
            if (h > 0) height = h;
            if (f == 0) fullScreenMode = FullScreenMode.Windowed;
            else if (f == 1) fullScreenMode = FullScreenMode.FullScreenWindow;

            QualitySettings.vSyncCount = 1;
            QualitySettings.maxQueuedFrames = 2;
            QualitySettings.antiAliasing = 0;
            QualitySettings.globalTextureMipmapLimit = 0;
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.Enable;
            TouchScreenKeyboard.hideInput = false;
            AudioListener.volume = 1f;
            AudioListener.pause = false;
        }

        static int IntArg(string[] args, string name)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string text = null;
                if (a.Equals(name, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) text = args[i + 1];
                else if (a.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase)) text = a.Substring(name.Length + 1);
                if (text != null && int.TryParse(text, out int v)) return v;
            }
            return -1;
        }
    }

    public sealed class Screen
    {
        public static int width => PlatformHost.width;
        public static int height => PlatformHost.height;
        /// <summary>
        /// The DPI is always 96 in this stub. Unity reports the real screen's DPI, and returns 0
        /// when it cannot tell.
        /// </summary>
        public static float dpi => 96f;
        public static Rect safeArea => new Rect(0f, 0f, PlatformHost.width, PlatformHost.height);

        /// <summary>
        /// The resolution is always 1920 x 1080 at 60 Hz here, and it does not follow the
        /// command-line arguments or SetResolution. Unity reports the display's actual current
        /// mode.
        /// </summary>
        public static Resolution currentResolution => new Resolution
        {
            width = PlatformHost.DefaultWidth,
            height = PlatformHost.DefaultHeight,
            refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 }
        };

        public static bool fullScreen
        {
            get => PlatformHost.fullScreenMode != FullScreenMode.Windowed;
            set => PlatformHost.fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }

        public static FullScreenMode fullScreenMode
        {
            get => PlatformHost.fullScreenMode;
            set => PlatformHost.fullScreenMode = value;
        }

        /// <summary>
        /// The new size and mode take effect at once in this stub, and each side is clamped to at
        /// least 1. Unity applies a resolution switch only when the current frame finishes.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            PlatformHost.width = Math.Max(1, width);
            PlatformHost.height = Math.Max(1, height);
            PlatformHost.fullScreenMode = fullscreenMode;
        }
    }

    public class Display
    {
        static readonly Display s_Main = new Display();
        public static Display main => s_Main;

        public int renderingWidth => PlatformHost.width;
        public int renderingHeight => PlatformHost.height;
        public int systemWidth => PlatformHost.DefaultWidth;
        public int systemHeight => PlatformHost.DefaultHeight;
    }

    public sealed class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int maxQueuedFrames { get; set; } = 2;
        public static int antiAliasing { get; set; }
        public static int globalTextureMipmapLimit { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        /// <summary>
        /// The colour space is always Linear here. Unity reports the project's colour space
        /// setting.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        /// <summary>
        /// The quality level is always 0 in this stub. Unity returns the index of the current
        /// quality level.
        /// </summary>
        public static int GetQualityLevel() { return 0; }
    }

    public sealed class SystemInfo
    {
        static string s_ProcessorType;

        public static string deviceModel => "PC";
        public static string deviceName => Environment.MachineName;
        public static string operatingSystem => RuntimeInformation.OSDescription + (Environment.Is64BitOperatingSystem ? " 64bit" : "");
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => s_ProcessorType ?? (s_ProcessorType = ReadProcessorType());
        // Nothing is rendered, so the graphics device is the null device (as a Unity player with -nographics).
        public static string graphicsDeviceName => "Null Device";
        public static UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType => UnityEngine.Rendering.GraphicsDeviceType.Null;
        public static bool graphicsUVStartsAtTop => false;

        static string ReadProcessorType()
        {
            try
            {
                if (File.Exists("/proc/cpuinfo"))
                    foreach (string line in File.ReadLines("/proc/cpuinfo"))
                        if (line.StartsWith("model name", StringComparison.Ordinal))
                        {
                            int colon = line.IndexOf(':');
                            if (colon >= 0) return line.Substring(colon + 1).Trim();
                        }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return RuntimeInformation.ProcessArchitecture.ToString();
        }
    }

    public enum TouchScreenKeyboardType
    {
        ASCIICapable = 1
    }

    // Desktop players have no on-screen keyboard: isSupported is false; an opened one only holds its text.
    public class TouchScreenKeyboard
    {
        public enum Status
        {
            Visible = 0,
            Done = 1,
            Canceled = 2,
            LostFocus = 3
        }

        public static bool isSupported => false;
        public static bool hideInput { get; set; }

        bool m_Active;

        public string text { get; set; }
        public Status status { get; private set; }
        public bool active
        {
            get => m_Active;
            set
            {
                if (m_Active && !value && status == Status.Visible) status = Status.LostFocus;
                m_Active = value;
            }
        }

        TouchScreenKeyboard(string text)
        {
            this.text = text ?? "";
            m_Active = true;
            status = Status.Visible;
        }

        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType, bool autocorrection,
            bool multiline, bool secure, bool alert, string textPlaceholder, int characterLimit)
        {
            if (characterLimit > 0 && text != null && text.Length > characterLimit) text = text.Substring(0, characterLimit);
            return new TouchScreenKeyboard(text);
        }
    }
}
