using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Dalvidex.Core
{
    /// <summary>
    /// Liest und schreibt Registrywerte in der 64-Bit-Ansicht und prüft jeden Schreibvorgang.
    /// </summary>
    public static class Reg
    {
        private static RegistryHive HiveOf(string hive) => hive.ToUpperInvariant() switch
        {
            "HKLM" or "HKEY_LOCAL_MACHINE" => RegistryHive.LocalMachine,
            "HKCU" or "HKEY_CURRENT_USER" => RegistryHive.CurrentUser,
            "HKCR" or "HKEY_CLASSES_ROOT" => RegistryHive.ClassesRoot,
            _ => RegistryHive.LocalMachine
        };

        private static (RegistryKey Base, string SubPath) Split(string path)
        {
            int i = path.IndexOf('\\');
            string hive = i < 0 ? path : path[..i];
            string sub = i < 0 ? "" : path[(i + 1)..];
            return (RegistryKey.OpenBaseKey(HiveOf(hive), RegistryView.Registry64), sub);
        }

        /// <summary>
        /// Liest einen ganzzahligen Registrywert; DWORD, QWORD und Zahltext werden
        /// auf int abgebildet.
        /// </summary>
        public static int? ReadInt(string path, string name)
        {
            if (!Platform.Win) return null;
            try
            {
                var (b, sub) = Split(path);
                using (b)
                using (var k = b.OpenSubKey(sub))
                {
                    object? value = k?.GetValue(name);
                    if (value == null) return null;
                    if (value is int i32) return i32;
                    if (value is uint u32) return unchecked((int)u32);
                    if (value is long i64)
                    {
                        if (i64 is >= int.MinValue and <= int.MaxValue) return (int)i64;
                        return i64 is >= 0 and <= uint.MaxValue ? unchecked((int)(uint)i64) : null;
                    }
                    if (value is ulong u64) return u64 <= uint.MaxValue ? unchecked((int)(uint)u64) : null;
                    if (value is string text)
                    {
                        if (int.TryParse(text, System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out int signed)) return signed;
                        if (uint.TryParse(text, System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out uint unsigned))
                            return unchecked((int)unsigned);
                        if (int.TryParse(text, System.Globalization.NumberStyles.HexNumber,
                                System.Globalization.CultureInfo.InvariantCulture, out int hex)) return hex;
                    }
                    return Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch { return null; }
        }

        public static string? ReadString(string path, string name)
        {
            if (!Platform.Win) return null;
            try
            {
                var (b, sub) = Split(path);
                using (b)
                using (var k = b.OpenSubKey(sub))
                    return k?.GetValue(name)?.ToString();
            }
            catch { return null; }
        }

        public static bool KeyExists(string path)
        {
            if (!Platform.Win) return false;
            try
            {
                var (b, sub) = Split(path);
                using (b)
                using (var k = b.OpenSubKey(sub)) return k != null;
            }
            catch { return false; }
        }

        public static List<string> SubKeys(string path)
        {
            var list = new List<string>();
            if (!Platform.Win) return list;
            try
            {
                var (b, sub) = Split(path);
                using (b)
                using (var k = b.OpenSubKey(sub))
                {
                    if (k == null) return list;
                    foreach (var n in k.GetSubKeyNames()) list.Add(n);
                }
            }
            catch { }
            return list;
        }

        public static List<string> ValueNames(string path)
        {
            var list = new List<string>();
            if (!Platform.Win) return list;
            try
            {
                var (b, sub) = Split(path);
                using (b)
                using (var k = b.OpenSubKey(sub))
                {
                    if (k == null) return list;
                    foreach (var n in k.GetValueNames()) list.Add(n);
                }
            }
            catch { }
            return list;
        }

        public static bool WriteInt(string path, string name, int value)
        {
            if (!License.RequireActivated()) return false;
            if (!Platform.Win) return false;
            try
            {
                var (b, sub) = Split(path);
                using (b)
                using (var k = b.CreateSubKey(sub, true))
                {
                    if (k == null) return false;
                    k.SetValue(name, value, RegistryValueKind.DWord);
                    return ReadInt(path, name) == value;
                }
            }
            catch (Exception ex)
            {
                Log.Write($"Reg.WriteInt {path}\\{name} failed: {ex.Message}");
                return false;
            }
        }

        public static bool WriteIntOwned(string path, string name, int value)
        {
            if (!License.RequireActivated()) return false;
            if (!Platform.Win) return false;
            try
            {
                if (!KeyExists(path)) return false;
                if (!Acl.GrantKey(path)) return false;
                var (b, sub) = Split(path);
                using (b)
                using (var k = b.OpenSubKey(sub, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if (k == null) return false;
                    k.SetValue(name, value, RegistryValueKind.DWord);
                }
                return ReadInt(path, name) == value;
            }
            catch (Exception ex)
            {
                Log.Write($"Reg.WriteIntOwned {path}\\{name} failed: {ex.Message}");
                return false;
            }
        }

        public static bool WriteString(string path, string name, string value)
        {
            if (!License.RequireActivated()) return false;
            if (!Platform.Win) return false;
            try
            {
                var (b, sub) = Split(path);
                using (b)
                using (var k = b.CreateSubKey(sub, true))
                {
                    if (k == null) return false;
                    k.SetValue(name, value, RegistryValueKind.String);
                    return string.Equals(ReadString(path, name), value, StringComparison.Ordinal);
                }
            }
            catch (Exception ex)
            {
                Log.Write($"Reg.WriteString {path}\\{name} failed: {ex.Message}");
                return false;
            }
        }

        public static byte[]? ReadBinary(string path, string name)
        {
            if (!Platform.Win) return null;
            try
            {
                var (b, sub) = Split(path);
                using (b)
                using (var k = b.OpenSubKey(sub))
                    return k?.GetValue(name) as byte[];
            }
            catch { return null; }
        }

        public static bool WriteBinary(string path, string name, byte[] value)
        {
            if (!License.RequireActivated()) return false;
            if (!Platform.Win) return false;
            try
            {
                var (b, sub) = Split(path);
                using (b)
                using (var k = b.CreateSubKey(sub, true))
                {
                    if (k == null) return false;
                    k.SetValue(name, value, RegistryValueKind.Binary);
                    byte[]? got = ReadBinary(path, name);
                    return got != null && got.AsSpan().SequenceEqual(value);
                }
            }
            catch (Exception ex)
            {
                Log.Write($"Reg.WriteBinary {path}\\{name} failed: {ex.Message}");
                return false;
            }
        }

        public static bool DeleteValue(string path, string name)
        {
            if (!License.RequireActivated()) return false;
            if (!Platform.Win) return false;
            try
            {
                var (b, sub) = Split(path);
                using (b)
                using (var k = b.OpenSubKey(sub, true))
                {
                    if (k == null) return true;
                    k.DeleteValue(name, false);
                    return ReadInt(path, name) == null;
                }
            }
            catch { return false; }
        }

        public static bool DeleteKey(string path)
        {
            if (!License.RequireActivated()) return false;
            if (!Platform.Win) return false;
            try
            {
                string sub = Split(path).SubPath;
                int depth = 0;
                foreach (char c in sub) if (c == '\\') depth++;
                if (depth < 2) return false;
                var (b, s) = Split(path);
                using (b) { b.DeleteSubKeyTree(s, false); return true; }
            }
            catch { return false; }
        }
    }
}
