using System.Text;
using Dalvidex.Core;
using Xunit;

namespace TweakCore.Tests;

public class SystemFactsTests
{
    /// <summary>Eine SMBIOS-Struktur: Kopf (Typ, Länge, Handle), formatierter Bereich, Zeichenketten.</summary>
    private static byte[] Structure(byte type, byte length, Action<byte[]> fill, params string[] strings)
    {
        var formatted = new byte[length];
        formatted[0] = type;
        formatted[1] = length;
        fill(formatted);
        var tail = strings.Length == 0 ? new byte[] { 0, 0 }
            : Encoding.ASCII.GetBytes(string.Concat(strings.Select(s => s + "\0")) + "\0");
        return formatted.Concat(tail).ToArray();
    }

    private static byte[] Dimm(ushort sizeMb, ushort speed, ushort configured, byte type, string locator)
        => Structure(17, 0x28, b =>
        {
            BitConverter.GetBytes(sizeMb).CopyTo(b, 0x0C);
            b[0x10] = 1;   // Gerätesteckplatz
            b[0x11] = 2;   // Bank
            b[0x12] = type;
            BitConverter.GetBytes(speed).CopyTo(b, 0x15);
            b[0x17] = 3;   // Hersteller
            BitConverter.GetBytes(configured).CopyTo(b, 0x20);
        }, locator, "BANK 0", "Kingston");

    private static byte[] Table(params byte[][] parts)
        => parts.SelectMany(p => p).Concat(Structure(127, 4, _ => { })).ToArray();

    private static readonly byte[] Bios = Structure(0, 0x18, b => { b[4] = 1; b[5] = 2; b[8] = 3; b[0x13] = 0x08; },
        "American Megatrends", "F12", "03/15/2024");
    private static readonly byte[] Board = Structure(2, 0x08, b => { b[4] = 1; b[5] = 2; }, "ASUSTeK", "ROG STRIX B650E-F");
    private static readonly byte[] Cpu = Structure(4, 0x1A, b => b[0x10] = 1, "AMD Ryzen 7 7800X3D");
    private static readonly byte[] Empty = Structure(17, 0x28, _ => { }, "DIMM_A1");

    [Fact]
    public void Smbios_table_gives_board_firmware_modules_and_profile_states()
    {
        var s = BiosInfo.Parse(Table(Bios, Board, Cpu, Empty, Dimm(16384, 4800, 6000, 0x22, "DIMM_A2"), Dimm(16384, 4800, 6000, 0x22, "DIMM_B2")),
            "Radeon RX 7800 XT", firmwareType: 2);
        Assert.Equal(("ASUSTeK", "ROG STRIX B650E-F"), (s.BoardManufacturer, s.BoardProduct));
        Assert.Equal(("American Megatrends", "F12", "03/15/2024"), (s.BiosVendor, s.BiosVersion, s.BiosDate));
        Assert.Equal("AMD Ryzen 7 7800X3D", s.CpuName);
        Assert.Equal(2, s.Modules.Count);                      // der leere Steckplatz zählt nicht
        Assert.Equal(32768, s.TotalMb);
        Assert.All(s.Modules, m => Assert.Equal((16384, 4800, 6000, "DDR5", "Kingston"), (m.SizeMb, m.SpeedMhz, m.ConfiguredMhz, m.TypeName, m.Manufacturer)));
        Assert.Equal(BiosTri.On, s.Xmp);                       // 6000 liegt über JEDEC für DDR5
        Assert.Equal(BiosTri.On, s.DualChannel);               // Kanal A und B
        Assert.Equal(BiosTri.On, s.Uefi);
        Assert.Equal(BiosTri.Unknown, s.Rebar);
    }

    [Fact]
    public void Profile_off_single_channel_and_unknown_type_are_told_apart()
    {
        var slow = BiosInfo.Parse(Table(Dimm(8192, 3600, 2133, 0x1A, "ChannelA-DIMM0")));
        Assert.Equal(BiosTri.Off, slow.Xmp);                   // Riegel kann 3600, läuft mit 2133
        Assert.Equal(BiosTri.Off, slow.DualChannel);           // ein einziger Riegel
        Assert.Equal(BiosTri.Unknown, slow.Uefi);

        var sameChannel = BiosInfo.Parse(Table(Dimm(8192, 3200, 3200, 0x1A, "DIMM_A1"), Dimm(8192, 3200, 3200, 0x1A, "DIMM_A2")), firmwareType: 1);
        Assert.Equal(BiosTri.LikelyOff, sameChannel.Xmp);      // JEDEC-Takt, Profil nicht erkennbar aktiv
        Assert.Equal(BiosTri.LikelyOff, sameChannel.DualChannel);
        Assert.Equal(BiosTri.Off, sameChannel.Uefi);

        Assert.Equal(("DDR4", "DDR5", "LPDDR5", ""), (BiosInfo.MemTypeName(0x1A), BiosInfo.MemTypeName(0x22), BiosInfo.MemTypeName(0x23), BiosInfo.MemTypeName(0x02)));
        Assert.Same(BiosSnapshot.Empty, BiosInfo.Collect());   // ohne Windows keine Firmware-Tabelle
    }

    [Fact]
    public void Bundles_hold_existing_services_and_every_bundle_has_members()
    {
        var ids = ServicesCatalog.All.Select(s => s.Id).ToHashSet();
        Assert.Equal(new[] { "b.platform", "b.comms", "b.local", "b.remote", "b.peri", "b.misc", "b.amd", "b.xbox", "b.diag", "b.updates" },
            ServiceBundles.All.Select(b => b.Id));
        foreach (var b in ServiceBundles.All)
        {
            Assert.NotEmpty(b.ServiceIds);
            Assert.All(b.ServiceIds, id => Assert.Contains(id, ids));
            Assert.Equal(Loc.CatalogHas(b.Id, "w"), b.Risk == TweakRisk.Warn);
        }
    }

    [Fact]
    public void Appx_match_follows_the_removal_wildcard()
    {
        var installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Microsoft.BingNews", "microsoft.windowscommunicationsapps" };
        Assert.True(AppxScanner.IsInstalled(installed, "Microsoft.BingNews"));
        Assert.True(AppxScanner.IsInstalled(installed, "Microsoft.WindowsCommunicationsApps"));
        Assert.True(AppxScanner.IsInstalled(installed, "Microsoft.Bing"));      // wie „Microsoft.Bing*“
        Assert.False(AppxScanner.IsInstalled(installed, "Microsoft.BingWeather"));
        Assert.False(AppxScanner.IsInstalled(installed, ""));
        Assert.Empty(AppxScanner.InstalledPackageNames());                      // Vorschau-Modus
    }
}
