using System;
using System.Security.Principal;

namespace Dalvidex.Core
{
    /// <summary>
    /// Prüft Windows-spezifische Voraussetzungen, Adminrechte und gültige Dienstnamen.
    /// </summary>
    public static class Platform
    {
        public static bool Win => OperatingSystem.IsWindows();

        public static bool IsElevated
        {
            get
            {
                if (!Win) return true;
                try
                {
                    using var id = WindowsIdentity.GetCurrent();
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch { return false; }
            }
        }

        public static string MachineName
        {
            get { try { return Environment.MachineName; } catch { return "PC"; } }
        }

        public static string UserName
        {
            get { try { return Environment.UserName; } catch { return "User"; } }
        }

        /// <summary>
        /// Lässt nur normale Dienstnamen zu.
        /// </summary>
        public static bool ServiceNameValid(string? name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Length > 256) return false;
            foreach (char c in name)
                if (!(char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' or '.' or '$'))
                    return false;
            return true;
        }
    }
}
