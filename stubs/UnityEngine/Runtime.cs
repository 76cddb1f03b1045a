// Stand-in for the Unity engine (a host these machines lack): the runtime, device info, logging,
// frame time, the profiler hooks and the attributes the library carries.
using System;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public enum LogType
    {
        Error, Assert, Warning, Log, Exception
    }

    /// <summary>
    /// Set by the host: the example runs as a player, the tests as they need.
    /// </summary>
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static bool isPlaying { get; set; } = true;
        public static bool isEditor { get; set; }
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;

        internal static void Log(string message, LogType type)
        {
            Console.WriteLine(type == LogType.Log ? message : $"{type}: {message}");
            logMessageReceived?.Invoke(message, "", type);
        }
    }

    /// <summary>
    /// A device that supports compute shaders and instancing; settable, for tests.
    /// </summary>
    public static class SystemInfo
    {
        public static bool supportsComputeShaders { get; set; } = true;
        public static bool supportsInstancing { get; set; } = true;
        public static int maxComputeBufferInputsCompute { get; set; } = 8;
        public static int maxComputeBufferInputsVertex { get; set; } = 8;
        public static string graphicsDeviceName { get; set; } = "Stand-in Device";
        public static string graphicsDeviceType { get; set; } = "Null";
        public static string graphicsDeviceVendor { get; set; } = "None";
        public static int graphicsDeviceVendorID { get; set; }
        public static string graphicsDeviceVersion { get; set; } = "1.0";
        public static int graphicsMemorySize { get; set; } = 1024;
        public static bool graphicsMultiThreaded { get; set; }
        public static int graphicsShaderLevel { get; set; } = 50;
        public static int processorCount => Environment.ProcessorCount;
        public static int systemMemorySize { get; set; } = 1024;
    }

    public static class Debug
    {
        public static bool isDebugBuild { get; set; }

        public static void Log(object message) => Application.Log(message?.ToString(), LogType.Log);
        public static void LogWarning(object message) => Application.Log(message?.ToString(), LogType.Warning);
        public static void LogError(object message) => Application.Log(message?.ToString(), LogType.Error);
    }

    /// <summary>
    /// The host advances the frame count.
    /// </summary>
    public static class Time
    {
        public static int frameCount { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class MinAttribute : Attribute
    {
        public MinAttribute(float min) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class HelpURLAttribute : Attribute
    {
        public HelpURLAttribute(string url) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ExecuteInEditMode : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class ExecuteAlways : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class DisallowMultipleComponent : Attribute { }

    /// <summary>
    /// The host invokes each static method that carries it once at start-up.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute { }
}

namespace UnityEngine.Profiling
{
    /// <summary>
    /// There is no profiler here: samples are not recorded.
    /// </summary>
    public class CustomSampler
    {
        public string name { get; }

        private CustomSampler(string name) { this.name = name; }

        public static CustomSampler Create(string name, bool collectGpuData = false) => new CustomSampler(name);

        public void Begin() { }

        public void End() { }
    }
}
