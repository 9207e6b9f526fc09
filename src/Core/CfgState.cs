using System;

namespace Dalvidex.Core
{
    internal static class CfgState
    {
        /// <summary>
        /// Zeigt die Systemrichtlinie von Control-Flow Guard an. true = aufgehoben,
        /// false = Kernrichtlinie aktiv, null = nicht eindeutig abfragbar.
        /// </summary>
        internal static bool? Off()
        {
            var (code, output) = Shell.PowerShell(
                "try { (Get-ProcessMitigation -System).CFG.Enable } catch { '' }", 20000);
            if (code != 0 || string.IsNullOrWhiteSpace(output)) return null;

            var value = output.Trim();
            if (value.StartsWith("False", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("OFF", StringComparison.OrdinalIgnoreCase))
                return true;
            if (value.StartsWith("True", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("ON", StringComparison.OrdinalIgnoreCase))
                return false;
            return null;
        }
    }
}
