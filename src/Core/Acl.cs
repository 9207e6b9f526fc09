using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace Dalvidex.Core;

/// <summary>
/// Öffnet geschützte Registry-Schlüssel für die Administratoren. Jede Freigabe merkt
/// sich die ursprüngliche Sicherheitsbeschreibung; <see cref="Undo"/> setzt sie zurück.
/// </summary>
public static class Acl
{
    private static readonly object Gate = new();
    // Pfad → ursprüngliche Beschreibung (Besitzer, Gruppe, DACL), in Reihenfolge der Freigabe.
    private static readonly List<(string Path, byte[] Sd)> Saved = new();

    /// <summary>Besitz übernehmen und Vollzugriff für Administratoren setzen.</summary>
    public static bool GrantKey(string path)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            Priv.Enable(Priv.TakeOwnership);
            Priv.Enable(Priv.Restore);
            var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            using (var k = Open(path, RegistryRights.TakeOwnership | RegistryRights.ReadPermissions))
            {
                if (k == null) return false;
                var sd = k.GetAccessControl(AccessControlSections.Owner | AccessControlSections.Group | AccessControlSections.Access);
                lock (Gate)
                    if (!Saved.Exists(s => s.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
                        Saved.Add((path, sd.GetSecurityDescriptorBinaryForm()));
                sd.SetOwner(admins);
                k.SetAccessControl(sd);
            }
            using (var k = Open(path, RegistryRights.ChangePermissions | RegistryRights.ReadPermissions))
            {
                if (k == null) return false;
                var sd = k.GetAccessControl(AccessControlSections.Access);
                sd.AddAccessRule(new RegistryAccessRule(admins, RegistryRights.FullControl,
                    InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                k.SetAccessControl(sd);
            }
            Log.Write("Acl: freigegeben " + path);
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("Acl.GrantKey " + path + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>Knoten einer Aufgabe unter „TaskCache\Tree“ (Pfad ohne Hive).</summary>
    public static bool GrantTaskTree(string treeKey) => GrantKey(@"HKLM\" + treeKey);

    /// <summary>Eintrag der Aufgabe unter „TaskCache\Tasks\{guid}“.</summary>
    public static bool GrantTaskTreeServer(string guid) => GrantKey(TaskKey(guid));

    /// <summary>Setzt den Eintrag unter „Tasks\{guid}“ sofort zurück.</summary>
    public static void RevokeTaskTreeServer(string guid) => Restore(TaskKey(guid));

    /// <summary>Alle gemerkten Beschreibungen zurückschreiben, neueste zuerst.</summary>
    public static void Undo()
    {
        List<string> paths;
        lock (Gate) paths = Saved.ConvertAll(s => s.Path);
        for (int i = paths.Count - 1; i >= 0; i--) Restore(paths[i]);
    }

    private static string TaskKey(string guid) => $@"HKLM\{TaskFlag.Cache}\Tasks\{guid}";

    private static void Restore(string path)
    {
        byte[]? sd = null;
        lock (Gate)
        {
            int i = Saved.FindIndex(s => s.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
            if (i < 0) return;
            sd = Saved[i].Sd;
            Saved.RemoveAt(i);
        }
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var k = Open(path, RegistryRights.TakeOwnership | RegistryRights.ChangePermissions | RegistryRights.ReadPermissions);
            if (k == null) return;
            var security = new RegistrySecurity();
            security.SetSecurityDescriptorBinaryForm(sd, AccessControlSections.Owner | AccessControlSections.Group | AccessControlSections.Access);
            k.SetAccessControl(security);
            Log.Write("Acl: zurückgesetzt " + path);
        }
        catch (Exception ex) { Log.Write("Acl.Restore " + path + ": " + ex.Message); }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static RegistryKey? Open(string path, RegistryRights rights)
    {
        int i = path.IndexOf('\\');
        var hive = (i < 0 ? path : path[..i]).ToUpperInvariant() switch
        {
            "HKCU" or "HKEY_CURRENT_USER" => RegistryHive.CurrentUser,
            "HKCR" or "HKEY_CLASSES_ROOT" => RegistryHive.ClassesRoot,
            _ => RegistryHive.LocalMachine,
        };
        using var b = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        return b.OpenSubKey(i < 0 ? "" : path[(i + 1)..], RegistryKeyPermissionCheck.ReadWriteSubTree, rights);
    }
}
