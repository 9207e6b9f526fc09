using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Dalvidex.Core
{
    /// <summary>
    /// Aktiviert Windows-Rechte im eigenen Prozesstoken.
    /// </summary>
    internal static class Priv
    {
        /// <summary>
        /// Enthaltene Besitzrechte erlauben das Öffnen und die Eigentumsübernahme
        /// geschützter Schlüssel sowie das anschließende Setzen des Besitzers.
        /// </summary>
        public const string TakeOwnership = "SeTakeOwnershipPrivilege";

        /// <summary>
        /// Enthaltene Wiederherstellungsrechte erlauben zusätzlich das Setzen eines
        /// fremden Besitzers.
        /// </summary>
        public const string Restore = "SeRestorePrivilege";

        private const uint TokenAdjustPrivileges = 0x0020;
        private const uint TokenQuery            = 0x0008;
        private const uint SePrivilegeEnabled    = 0x00000002;
        private const int  ErrorNotAllAssigned   = 1300;

        private static readonly object Gate = new();
        /// <summary>
        /// Bereits aktivierte Rechte; je Prozess genügt eine Aktivierung.
        /// </summary>
        private static readonly HashSet<string> Done = new(StringComparer.OrdinalIgnoreCase);

        [StructLayout(LayoutKind.Sequential)]
        private struct Luid
        {
            public uint Low;
            public int High;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct TokenPrivileges
        {
            public uint Count;
            public Luid Privilege;
            public uint Attributes;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(nint process, uint access, out nint token);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValueW(string? system, string name, out Luid luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(nint token, bool disableAll,
            ref TokenPrivileges state, uint bufferLength, nint previous, nint returnLength);

        [DllImport("kernel32.dll")]
        private static extern nint GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(nint handle);

        /// <summary>
        /// Aktiviert ein Recht im aktuellen Token. Fehlt das Recht im Token, meldet
        /// Windows ErrorNotAllAssigned; ein reiner Rückgabewert reicht daher nicht.
        /// </summary>
        /// <returns>
        /// true nur bei tatsächlich aktivem Recht.
        /// </returns>
        public static bool Enable(string name)
        {
            if (!Platform.Win || string.IsNullOrWhiteSpace(name)) return false;
            lock (Gate)
            {
                if (Done.Contains(name)) return true;
                bool ok = EnableRaw(name);
                if (ok) Done.Add(name);
                return ok;
            }
        }

        private static bool EnableRaw(string name)
        {
            nint token = nint.Zero;
            try
            {
                if (!OpenProcessToken(GetCurrentProcess(),
                        TokenAdjustPrivileges | TokenQuery, out token)) return false;
                if (!LookupPrivilegeValueW(null, name, out var luid)) return false;
                var tp = new TokenPrivileges
                {
                    Count = 1, Privilege = luid, Attributes = SePrivilegeEnabled
                };
                if (!AdjustTokenPrivileges(token, false, ref tp, 0, nint.Zero, nint.Zero))
                    return false;
                // AdjustTokenPrivileges liefert auch bei „nicht alle Rechte
                // zugewiesen“ oft true — die Last-Error-Prüfung ist Pflicht.
                return Marshal.GetLastWin32Error() != ErrorNotAllAssigned;
            }
            catch (Exception ex)
            {
                Log.Write("Priv " + name + ": " + ex.Message);
                return false;
            }
            finally
            {
                if (token != nint.Zero) { try { CloseHandle(token); } catch { } }
            }
        }
    }
}
