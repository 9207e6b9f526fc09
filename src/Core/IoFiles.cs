using System;
using System.IO;

namespace Dalvidex.Core
{
    /// <summary>
    /// Kleine Hilfen für Dateiattribute (System.IO.FileAttributes).
    /// </summary>
    internal static class IoFiles
    {
        /// <summary>
        /// Entfernt nur das Schreibschutz-Attribut, behält alle anderen Attribute.
        /// </summary>
        public static void ClearReadOnly(string? path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
                FileAttributes a = File.GetAttributes(path);
                if ((a & FileAttributes.ReadOnly) == 0) return;
                File.SetAttributes(path, a & ~FileAttributes.ReadOnly);
                Log.Write("ReadOnly entfernt: " + path);
            }
            catch (Exception ex)
            {
                Log.Write("ClearReadOnly: " + ex.Message);
            }
        }
    }
}
