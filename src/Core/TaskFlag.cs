using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvidex.Core
{
    /// <summary>
    /// Liest und setzt das Taskflag aus „…TaskCache\Tasks“.
    /// </summary>
    internal static class TaskFlag
    {
        /// <summary>
        /// TaskCache.
        /// </summary>
        internal const string Cache =
            "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Schedule\\TaskCache";
        private const int DisabledBit = 0x2;
        private const int StateOffset = 0x8;
        private static readonly char[] Forbidden = new[] { '"', '&', '|', '>', '<', ';', '*' };
        /// <summary>
        /// Aufgelöster Aufgabenpfad.
        /// </summary>
        private sealed record Entry(string TreeKey, string Guid, bool HasServerAcl);

        /// <summary>
        /// Sucht eine Aufgabe über ihren Knoten unter „Tree“.
        /// </summary>
        private static Entry? Find(string taskName)
        {
            string clean = Clean(taskName);
            if (clean.Length == 0) return null;
            string tree = Cache + "\\Tree\\" + clean;
            string? raw = Reg.ReadString($"HKLM\\{tree}", "Id");
            if (string.IsNullOrWhiteSpace(raw)) return null;
            string guid = raw.Trim();
            if (guid.Length < 4 || guid[0] != '{' || guid[^1] != '}') return null;
            bool srv = Reg.KeyExists($"HKLM\\{Cache}\\Tasks\\{guid}");
            return new Entry(tree, guid, srv);
        }

        private static string Clean(string taskName)
        {
            // Jeden hierarchischen Pfad zulassen. Befehlszeichen blockieren.
            string name = (taskName ?? "").Trim().TrimStart('\\').TrimEnd('\\');
            if (name.Length == 0 || name.Length > 240) return "";
            foreach (char c in name)
            {
                if (c < ' ' || Forbidden.Contains(c)) return "";
            }
            return name;
        }

        /// <summary>
        /// Liest, ob Inbox-Task <paramref name="taskName"/> deaktiviert ist.
        /// </summary>
        /// <returns>
        /// <c>true</c> / <c>false</c> bzw. <c>null</c> wenn keine gültige
        /// Task-Sicht und kein gültiges Flag gefunden wurde.
        /// </returns>
        public static bool? IsDisabled(string taskName)
        {
            if (!Platform.Win) return null;
            try
            {
                var entry = Find(taskName);
                if (entry == null) return null;
                var raw = Reg.ReadBinary(
                    $"HKLM\\{Cache}\\Tasks\\{entry.Guid}", "DynamicInfo");
                if (raw == null || raw.Length < StateOffset + 4) return null;
                return DisabledFrom(BitConverter.ToInt32(raw, StateOffset));
            }
            catch (Exception ex)
            {
                Log.Write("TaskFlag.IsDisabled " + taskName + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Prüft, ob der Task im Aufgabencache vorhanden ist.
        /// </summary>
        public static bool Exists(string taskName) => Find(taskName) != null;

        internal static bool DisabledFrom(int state)
        {
            return (state & DisabledBit) != 0;
        }

        internal static int NextState(int state, bool disable)
        {
            const int typeMask = (1 << 0) | (1 << 1) | (1 << 2);
            if (disable) return (state & ~typeMask) | DisabledBit | (1 << 0);
            return (state & ~typeMask & ~DisabledBit) | (1 << 0);
        }

        /// <summary>
        /// Listet die Aufgabenknoten direkt unter „Tree“, deren Name mit
        /// <paramref name="prefix"/> beginnt.
        /// </summary>
        public static List<string> NamesAtRoot(string prefix)
        {
            var names = new List<string>();
            if (!Platform.Win || string.IsNullOrWhiteSpace(prefix)) return names;
            foreach (var sub in Reg.SubKeys($"HKLM\\{Cache}\\Tree"))
                if (sub.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && sub.IndexOfAny(Forbidden) < 0) names.Add(sub);
            return names;
        }

        private static bool Write(Entry e, bool disable)
        {
            string key = $"HKLM\\{Cache}\\Tasks\\{e.Guid}";
            var raw = Reg.ReadBinary(key, "DynamicInfo");
            if (raw == null || raw.Length < StateOffset + 4) return false;
            int cur = BitConverter.ToInt32(raw, StateOffset);
            int next = NextState(cur, disable);
            if (next == cur) return true;
            raw[StateOffset] = unchecked((byte)next);
            raw[StateOffset + 1] = unchecked((byte)(next >> 8));
            raw[StateOffset + 2] = unchecked((byte)(next >> 16));
            raw[StateOffset + 3] = unchecked((byte)(next >> 24));
            if (!Reg.WriteBinary(key, "DynamicInfo", raw)) return false;
            var verify = Reg.ReadBinary(key, "DynamicInfo");
            if (verify == null || verify.Length < StateOffset + 4) return false;
            int got = BitConverter.ToInt32(verify, StateOffset);
            return disable ? DisabledFrom(got) : !DisabledFrom(got);
        }

        /// <summary>
        /// Schaltet die Aufgabe per schtasks ein oder aus.
        /// </summary>
        internal static bool Schtasks(string name, bool disable)
        {
            if (!Platform.Win) return false;
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Forbidden) >= 0)
                return false;
            return Shell.Run("schtasks.exe",
                "/Change /TN \"" + name + "\" " + (disable ? "/Disable" : "/Enable"), 8000).Code == 0;
        }

        /// <summary>
        /// Setzt das Taskflag per <paramref name="disable"/> und prüft.
        /// </summary>
        /// <returns>
        /// true mit <paramref name="existed"/>=false: Task kommt nicht vor;
        /// false mit existed=true: vorhanden, aber nicht änderbar.
        /// </returns>
        public static bool Set(string taskName, bool disable, out bool existed)
        {
            existed = false;
            var entry = Find(taskName);
            if (entry == null) return true;
            existed = true;
            if (Schtasks(taskName, disable) && IsDisabled(taskName) == disable)
                return true;
            if (Write(entry, disable)) return true;
            if (!Acl.GrantTaskTree(entry.TreeKey)) return false;
            if (Write(entry, disable)) return true;
            if (!entry.HasServerAcl) return false;
            if (!Acl.GrantTaskTreeServer(entry.Guid)) return false;
            bool ok = Write(entry, disable);
            Acl.RevokeTaskTreeServer(entry.Guid);
            return ok;
        }
    }
}
