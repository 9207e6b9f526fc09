using System;

namespace Dalvidex.Core
{
    internal static class CortanaState
    {
        /// <summary>Prüft, ob das Cortana-Paket in Windows nicht mehr angezeigt wird.</summary>
        internal static bool? Gone()
        {
            // Leere Ausgabe: kein Cortana-Paket vorhanden.
            var (code, output) = Shell.PowerShell(
                "Get-AppxPackage -Name 'Microsoft.549981C3F5F10' | Select-Object -ExpandProperty Name", 20000);
            if (code != 0) return null;   // die Abfrage selbst ist fehlgeschlagen
            return string.IsNullOrWhiteSpace(output);
        }
    }
}
