using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Dalvidex.Core;

/// <summary>Drei Stufen plus „unbekannt“ für Firmware-Merkmale, die Windows nur indirekt verrät.</summary>
public enum BiosTri { Unknown, On, LikelyOn, Off, LikelyOff }

/// <summary>Ein bestückter Speicherriegel (SMBIOS Typ 17).</summary>
public sealed class MemoryModule
{
    public int SizeMb { get; init; }
    /// <summary>Nenngeschwindigkeit des Riegels in MT/s.</summary>
    public int SpeedMhz { get; init; }
    /// <summary>Tatsächlich eingestellte Geschwindigkeit in MT/s.</summary>
    public int ConfiguredMhz { get; init; }
    public string Locator { get; init; } = "";
    public string Bank { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public byte TypeCode { get; init; }
    public string TypeName => BiosInfo.MemTypeName(TypeCode);
}

/// <summary>Momentaufnahme von Mainboard, Firmware und Speicher.</summary>
public sealed class BiosSnapshot
{
    public static BiosSnapshot Empty { get; } = new();

    public string BoardManufacturer { get; init; } = "";
    public string BoardProduct { get; init; } = "";
    public string BiosVendor { get; init; } = "";
    public string BiosVersion { get; init; } = "";
    public string BiosDate { get; init; } = "";
    public string CpuName { get; init; } = "";
    public string GpuName { get; init; } = "";
    public long TotalMb { get; init; }
    public List<MemoryModule> Modules { get; init; } = new();
    public BiosTri Xmp { get; init; }
    public BiosTri DualChannel { get; init; }
    public BiosTri Rebar { get; init; }
    public BiosTri Uefi { get; init; }
}

/// <summary>Liest die SMBIOS-Tabelle der Firmware und ergänzt sie aus der Registry.</summary>
public static class BiosInfo
{
    public static BiosSnapshot Collect()
    {
        if (!Platform.Win) return BiosSnapshot.Empty;
        try
        {
            const uint rsmb = 0x52534D42;
            uint size = GetSystemFirmwareTable(rsmb, 0, null, 0);
            if (size <= 8) return BiosSnapshot.Empty;
            var raw = new byte[size];
            if (GetSystemFirmwareTable(rsmb, 0, raw, size) != size) return BiosSnapshot.Empty;
            // RawSMBIOSData: 4 Byte Version, 4 Byte Länge, danach die Tabelle.
            int len = (int)Math.Min(BitConverter.ToUInt32(raw, 4), size - 8);
            var firmware = Reg.ReadInt(@"HKLM\SYSTEM\CurrentControlSet\Control", "PEFirmwareType");
            return Parse(raw.AsSpan(8, len).ToArray(), DeviceInfo.ReadGpuName() ?? "", firmware, RebarSetting());
        }
        catch (Exception ex)
        {
            Log.Write("BiosInfo: " + ex.Message);
            return BiosSnapshot.Empty;
        }
    }

    /// <summary>AMD Smart Access Memory (ReBAR) aus dem Grafiktreiber; null ohne Angabe.</summary>
    private static int? RebarSetting()
    {
        foreach (var sub in Reg.SubKeys(DeviceInfo.DisplayClass))
            if (Reg.ReadInt(DeviceInfo.DisplayClass + "\\" + sub, "KMD_RebarControlMode") is int v) return v;
        return null;
    }

    /// <summary>Wertet eine SMBIOS-Strukturtabelle aus. <paramref name="firmwareType"/>: PEFirmwareType (1 BIOS, 2 UEFI).</summary>
    internal static BiosSnapshot Parse(byte[] t, string gpu = "", int? firmwareType = null, int? rebar = null)
    {
        string boardMaker = "", board = "", vendor = "", version = "", date = "", cpu = "";
        bool uefiSupported = false;
        var modules = new List<MemoryModule>();
        int i = 0;
        while (i + 4 <= t.Length)
        {
            byte type = t[i], len = t[i + 1];
            if (len < 4 || i + len > t.Length) break;
            var strings = ReadStrings(t, i + len, out int next);
            string S(int off) => off < len && t[i + off] > 0 && t[i + off] <= strings.Count ? strings[t[i + off] - 1].Trim() : "";
            int W(int off) => off + 1 < len ? BitConverter.ToUInt16(t, i + off) : 0;
            long D(int off) => off + 3 < len ? BitConverter.ToUInt32(t, i + off) : 0;
            switch (type)
            {
                case 0:
                    vendor = S(4); version = S(5); date = S(8);
                    uefiSupported = len > 0x13 && (t[i + 0x13] & 0x08) != 0;
                    break;
                case 2:
                    boardMaker = S(4); board = S(5);
                    break;
                case 4:
                    if (cpu.Length == 0) cpu = S(0x10);
                    break;
                case 17:
                    int size = W(0x0C);
                    if (size == 0 || size == 0xFFFF) break;
                    long mb = size == 0x7FFF ? D(0x1C) : (size & 0x8000) != 0 ? (size & 0x7FFF) / 1024 : size;
                    int speed = W(0x15), cfg = W(0x20);
                    if (speed == 0xFFFF) speed = (int)D(0x54);
                    if (cfg == 0xFFFF) cfg = (int)D(0x58);
                    modules.Add(new MemoryModule
                    {
                        SizeMb = (int)mb, SpeedMhz = speed, ConfiguredMhz = cfg,
                        Locator = S(0x10), Bank = S(0x11), Manufacturer = S(0x17),
                        TypeCode = len > 0x12 ? t[i + 0x12] : (byte)0,
                    });
                    break;
                case 127:
                    i = t.Length;
                    continue;
            }
            i = next;
        }
        return new BiosSnapshot
        {
            BoardManufacturer = boardMaker, BoardProduct = board,
            BiosVendor = vendor, BiosVersion = version, BiosDate = date,
            CpuName = cpu, GpuName = gpu,
            TotalMb = modules.Sum(m => (long)m.SizeMb),
            Modules = modules,
            Xmp = XmpState(modules),
            DualChannel = ChannelState(modules),
            Rebar = rebar switch { 1 => BiosTri.LikelyOn, 0 => BiosTri.LikelyOff, _ => BiosTri.Unknown },
            Uefi = firmwareType switch { 2 => BiosTri.On, 1 => BiosTri.Off, _ => uefiSupported ? BiosTri.LikelyOn : BiosTri.Unknown },
        };
    }

    private static List<string> ReadStrings(byte[] t, int start, out int next)
    {
        var list = new List<string>();
        int p = start;
        while (p < t.Length)
        {
            int end = Array.IndexOf(t, (byte)0, p);
            if (end < 0) { p = t.Length; break; }
            if (end == p) { p++; break; }   // leere Zeichenkette = Ende des Bereichs
            list.Add(Encoding.ASCII.GetString(t, p, end - p));
            p = end + 1;
        }
        // Ohne Zeichenketten folgen zwei Nullbytes.
        if (list.Count == 0 && p < t.Length && t[p] == 0) p++;
        next = p;
        return list;
    }

    /// <summary>Höchste JEDEC-Geschwindigkeit je Speichertyp; darüber läuft ein Profil (XMP/EXPO).</summary>
    private static int JedecMax(byte type) => type switch
    {
        0x18 => 1600, 0x1A => 3200, 0x22 => 5600, _ => 0,
    };

    private static BiosTri XmpState(List<MemoryModule> modules)
    {
        var m = modules.FirstOrDefault(x => x.ConfiguredMhz > 0);
        if (m == null) return BiosTri.Unknown;
        int jedec = JedecMax(m.TypeCode);
        if (jedec > 0 && m.ConfiguredMhz > jedec) return BiosTri.On;
        if (m.SpeedMhz > m.ConfiguredMhz) return BiosTri.Off;
        return jedec > 0 ? BiosTri.LikelyOff : BiosTri.Unknown;
    }

    private static BiosTri ChannelState(List<MemoryModule> modules)
    {
        if (modules.Count == 0) return BiosTri.Unknown;
        if (modules.Count == 1) return BiosTri.Off;
        var channels = new HashSet<string>();
        foreach (var m in modules)
        {
            var c = Regex.Match(m.Bank + " " + m.Locator, @"CHANNEL\s*([A-H])", RegexOptions.IgnoreCase);
            if (!c.Success) c = Regex.Match(m.Locator, @"(?:DIMM[_\s]?|^)([A-H])\d", RegexOptions.IgnoreCase);
            if (c.Success) channels.Add(c.Groups[1].Value.ToUpperInvariant());
        }
        return channels.Count >= 2 ? BiosTri.On : channels.Count == 1 ? BiosTri.LikelyOff : BiosTri.LikelyOn;
    }

    /// <summary>Name des SMBIOS-Speichertyps; leer, wenn unbekannt.</summary>
    public static string MemTypeName(byte code) => code switch
    {
        0x0F => "SDRAM", 0x12 => "DDR", 0x13 => "DDR2", 0x18 => "DDR3", 0x1A => "DDR4",
        0x1B => "LPDDR", 0x1C => "LPDDR2", 0x1D => "LPDDR3", 0x1E => "LPDDR4",
        0x22 => "DDR5", 0x23 => "LPDDR5",
        _ => "",
    };

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint id, byte[]? buffer, uint size);
}
