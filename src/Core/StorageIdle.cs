using System;
using System.Linq;

namespace Dalvidex.Core
{
    /// <summary>
    /// Die Link-Energieverwaltung (HIPM/DIPM) von AHCI und NVMe wird über Parameter
    /// des Datenträgertreibers gesteuert.
    /// </summary>
    internal static class StorageIdle
    {
        private static readonly (string Path, string Value)[] Werte =
        {
            (@"HKLM\SYSTEM\CurrentControlSet\Services\storahci\Parameters\Device", "EnableHIPM"),
            (@"HKLM\SYSTEM\CurrentControlSet\Services\storahci\Parameters\Device", "EnableDIPM"),
            (@"HKLM\SYSTEM\CurrentControlSet\Services\stornvme\Parameters\Device", "EnableHIPM"),
            (@"HKLM\SYSTEM\CurrentControlSet\Services\stornvme\Parameters\Device", "EnableDIPM"),
        };

        internal static bool AnyTarget() => Werte.Any(w => Reg.KeyExists(w.Path));

        // Angewendet = alle Werte unter vorhandenen Schlüsseln stehen auf 0.
        // Detect und Apply betrachten dieselbe Menge: nur vorhandene Schlüssel.
        internal static bool Detect()
        {
            int vorhanden = 0;
            foreach (var (path, name) in Werte)
            {
                if (!Reg.KeyExists(path)) continue;
                vorhanden++;
                if (Reg.ReadInt(path, name) != 0) return false;
            }
            return vorhanden > 0;
        }

        internal static void Apply(bool on)
        {
            if (!Platform.Win) return;
            int geschrieben = 0, fehlgeschlagen = 0;
            foreach (var (path, name) in Werte)
            {
                if (!Reg.KeyExists(path)) continue;
                if (Reg.WriteInt(path, name, on ? 0 : 1)) geschrieben++;
                else fehlgeschlagen++;
            }
            if (geschrieben == 0 && fehlgeschlagen == 0) return; // kein Datenträgertreiber zuständig
            if (geschrieben == 0)
                throw new InvalidOperationException(
                    "Speicher-Leerlauf: Treiber-Schlüssel nicht schreibbar (Rechte).");
            if (Detect() != on)
                throw new InvalidOperationException(
                    "Speicher-Leerlauf ließ sich nicht umstellen.");
        }
    }
}
