using System;
using System.Runtime.InteropServices;

namespace Dalvidex.Core;

/// <summary>Prozessor, Grafikkarte, Betriebssystem und Arbeitsspeicher dieses Rechners, dazu die Live-Last.</summary>
public sealed class DeviceInfo
{
    public string CpuName { get; init; } = "";
    public string GpuName { get; init; } = "";
    public string OsName { get; init; } = "";
    public double RamTotalGb { get; init; }

    internal const string DisplayClass = @"HKLM\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    public static DeviceInfo Collect()
    {
        var cpu = Reg.ReadString(@"HKLM\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")?.Trim();
        var gpu = ReadGpuName();
        const string nt = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        var os = Reg.ReadString(nt, "ProductName") ?? Environment.OSVersion.VersionString;
        // Windows 11 meldet sich in ProductName weiterhin als „Windows 10“.
        if (Environment.OSVersion.Version.Build >= 22000) os = os.Replace("Windows 10", "Windows 11");
        var display = Reg.ReadString(nt, "DisplayVersion");
        return new DeviceInfo
        {
            CpuName = string.IsNullOrWhiteSpace(cpu) ? Loc.T("unknownCpu") : cpu,
            GpuName = string.IsNullOrWhiteSpace(gpu) ? Loc.T("unknownGpu") : gpu,
            OsName = display is null ? os : os + " " + display,
            RamTotalGb = Math.Round(Memory()?.ullTotalPhys / 1073741824.0 ?? 0, 1),
        };
    }

    /// <summary>Name der ersten echten Grafikkarte aus der Geräteklasse „Display“.</summary>
    internal static string? ReadGpuName()
    {
        foreach (var sub in Reg.SubKeys(DisplayClass))
        {
            var desc = Reg.ReadString(DisplayClass + "\\" + sub, "DriverDesc");
            if (!string.IsNullOrWhiteSpace(desc) && !desc.Contains("Basic", StringComparison.OrdinalIgnoreCase))
                return desc.Trim();
        }
        return null;
    }

    private static long _lastIdle, _lastTotal;

    /// <summary>Prozessorlast seit dem letzten Aufruf in Prozent.</summary>
    public static int CpuUsagePercent()
    {
        if (!Platform.Win) return 0;
        try
        {
            if (!GetSystemTimes(out long idle, out long kernel, out long user)) return 0;
            long total = kernel + user;   // Kernelzeit enthält die Leerlaufzeit
            long dIdle = idle - _lastIdle, dTotal = total - _lastTotal;
            _lastIdle = idle; _lastTotal = total;
            return dTotal <= 0 ? 0 : (int)Math.Clamp(Math.Round(100.0 * (dTotal - dIdle) / dTotal), 0, 100);
        }
        catch { return 0; }
    }

    /// <summary>Belegter Arbeitsspeicher in Prozent.</summary>
    public static int RamUsagePercent() => (int)(Memory()?.dwMemoryLoad ?? 0);

    private static MemoryStatusEx? Memory()
    {
        if (!Platform.Win) return null;
        try
        {
            var m = new MemoryStatusEx { dwLength = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            return GlobalMemoryStatusEx(ref m) ? m : null;
        }
        catch { return null; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
}
