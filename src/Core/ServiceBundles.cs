namespace Dalvidex.Core;

/// <summary>Eine Dienstgruppe: mehrere Katalogdienste hinter einem Schalter.</summary>
public sealed record ServiceBundle(string Id, string Title, string Description, string? Warning,
    string Icon, IReadOnlyList<string> ServiceIds)
{
    public TweakRisk Risk => Warning is null ? TweakRisk.None : TweakRisk.Warn;
}

/// <summary>Die Dienstgruppen der Dienste-Seite; Mitglieder sind Ids aus <see cref="ServicesCatalog"/>.</summary>
public static class ServiceBundles
{
    public static IReadOnlyList<ServiceBundle> All { get; } = new List<ServiceBundle>
    {
        new("b.platform", "Plattform & Geräte",
            "Hyper-V, Mixed Reality, verbundene Geräte und Plattformdienste.",
            "WSL, Sandbox und virtuelle Hyper-V-Maschinen starten nicht mehr.", "chip",
            new[] { "s.hvhost", "s.vmcompute", "s.vmms", "s.vmicguest", "s.vmicheart", "s.vmickvp", "s.vmicrdv",
                    "s.vmicshut", "s.vmictime", "s.vmicps", "s.vmicvss", "s.spectrum", "s.mixedxr", "s.cdpsvc" }),
        new("b.comms", "Kommunikation & Daten",
            "Telefon-, Nachrichten-, Benachrichtigungs- und Datenabgleichsdienste.", null, "wifi",
            new[] { "s.phone", "s.tapi", "s.sms", "s.wpn", "s.dmwappush", "s.dusm", "s.semgr", "s.autotime" }),
        new("b.local", "Lokal & Erkennung",
            "Geräteerkennung, Peer-to-Peer und lokale Netzwerkdienste.", null, "wifi",
            new[] { "s.fdphost", "s.fdres", "s.ssdp", "s.upnp", "s.pnrp", "s.p2p", "s.lltd",
                    "s.wfds", "s.wcn", "s.ncb", "s.nca" }),
        new("b.remote", "Fernzugriff & Freigabe",
            "Remotedesktop, Dateifreigabe, VPN-Einwahl und Internetfreigabe.",
            "Remotedesktop, Dateifreigabe und automatische VPN-Einwahl funktionieren nicht mehr.", "server",
            new[] { "s.termservice", "s.sessionenv", "s.umrdp", "s.remoteaccess", "s.rasauto", "s.sharedaccess",
                    "s.ics", "s.lanmanserver", "s.remoteregistry", "s.winrm", "s.ssh", "s.wmpnet" }),
        new("b.peri", "Peripherie & Anzeige",
            "Druck-, Sensor-, Anzeige- und Schriftcache-Dienste.", null, "box",
            new[] { "s.spooler", "s.printnotify", "s.printdev", "s.printscan", "s.fax", "s.sensrsvc", "s.sensorservice",
                    "s.lfsvc", "s.graphicsperf", "s.fontcache", "s.stisvc", "s.frameserver", "s.framemon" }),
        new("b.misc", "Druck & Sonstiges",
            "Kompatibilitätsassistent, Shared PC, AllJoyn und weitere Hintergrunddienste.", null, "box",
            new[] { "s.pca", "s.shpamsvc", "s.retaildemo", "s.wallet", "s.maps", "s.trkwks", "s.tablet", "s.wpcmon",
                    "s.assigned", "s.scardsvr", "s.scdevenum", "s.scpolicy", "s.snmptrap", "s.msiscsi", "s.nettcp",
                    "s.alg", "s.axinst", "s.fhsvc", "s.wecsvc", "s.lxp", "s.svsvc", "s.smphost", "s.refsdedup",
                    "s.warp", "s.tzauto", "s.wisvc", "s.ajrouter" }),
        new("b.amd", "Treiber & Hersteller",
            "AMD-, Intel-, RGB-, Killer- und Hersteller-Audio-Overlay-Dienste.", null, "chip",
            new[] { "s.amdcrash", "s.amdevents", "s.ipfsvc", "s.nahimic", "s.lighting", "s.corsair", "s.asusopt",
                    "s.killer", "s.nvtelemetry" }),
        new("b.xbox", "Store & Xbox",
            "Xbox Live, Store-Lizenzen und zugehörige Hintergrunddienste. Windows Update bleibt an.",
            "Store-Spiele, die ClipSVC brauchen, starten nicht mehr. Windows Update bleibt an.", "crosshair",
            new[] { "s.xblsave", "s.xboxnet", "s.xblauth", "s.xboxgip", "s.clipsvc" }),
        new("b.diag", "Diagnose & Wartung",
            "Suchindex, Systemdiagnose, Leistungsprotokolle und Wartungsdienste.", null, "gauge",
            new[] { "s.wsearch", "s.sysmain", "s.diagtrack", "s.dps", "s.wdi", "s.wdisys", "s.diagsvc", "s.diaghub",
                    "s.pla", "s.wer", "s.wercpl", "s.troubleshoot", "s.inventory", "s.defragsvc" }),
        new("b.updates", "Updates",
            "Windows Update, BITS, Orchestrator und Update-Gesundheit. Defender bleibt an.", null, "undo",
            new[] { "s.wuauserv", "s.bits", "s.usosvc", "s.waasmedic", "s.dosvc", "s.edgeupdate", "s.edgeupdatem",
                    "s.edgeelev" }),
    };
}
