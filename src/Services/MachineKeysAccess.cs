using System.IO;

namespace LanteRix.Services;

/// <summary>The <c>MachineKeys</c> directory (C:\ProgramData\Microsoft\Crypto\RSA\MachineKeys).
/// Judges whether the product's identities may create key files there and who else could read the
/// files created in it, and builds the icacls commands that grant or restore the access.</summary>
public static class MachineKeysAccess
{
    /// <summary>Everyone. The SID is used instead of the English name, which a localized Windows
    /// does not resolve in icacls.</summary>
    public const string EveryoneSid = "S-1-1-0";

    /// <summary>CREATOR OWNER, part of the Windows default directory ACL.</summary>
    public const string CreatorOwnerSid = "S-1-3-0";

    public const string UsersSid = "S-1-5-32-545";
    public const string AdministratorsSid = "S-1-5-32-544";
    public const string SystemSid = "S-1-5-18";
    public const string AuthenticatedUsersSid = "S-1-5-11";
    public const string ServiceGroupSid = "S-1-5-6";

    /// raw generic access masks
    const uint GenericRead = 0x8000_0000, GenericWrite = 0x4000_0000, GenericExecute = 0x2000_0000, GenericAll = 0x1000_0000;

    public static string Location => Path.Combine(
        [Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft",
         "Crypto", "RSA", "MachineKeys"]);

    /// <summary>Judges the access rules of the directory.</summary>
    /// <param name="rules">The directory's access rules, explicit and inherited.</param>
    /// <param name="serviceSid">SID of the product's service account; may be empty.</param>
    public static Verdict Judge(IEnumerable<System.Security.AccessControl.FileSystemAccessRule> rules, string serviceSid)
    {
        // Materialised once because the rules are scanned twice, for the create decision and for
        // the exposure list.
        var list = rules.ToList();
        // Broad groups that include the service account, so a rule for any of them also applies to
        // it.
        var serviceIdentities = new List<string> { EveryoneSid, UsersSid, AuthenticatedUsersSid, ServiceGroupSid };
        // A blank service SID adds nothing, and only the group rules are judged.
        if (!string.IsNullOrWhiteSpace(serviceSid)) serviceIdentities.Add(serviceSid);

        // the first rule about creating files for one of these identities decides
        var decisive = list.FirstOrDefault(rule =>
            Inherits(rule)
            && Effective(rule.FileSystemRights).HasFlag(System.Security.AccessControl.FileSystemRights.CreateFiles)
            && IsOneOf(rule, serviceIdentities));
        // The first matching rule wins, as in the ACE order Windows evaluates. When no rule
        // matches, creating is neither allowed nor denied and both flags stay false.
        bool createDenied = decisive?.AccessControlType == System.Security.AccessControl.AccessControlType.Deny;

        bool createAllowed = decisive?.AccessControlType == System.Security.AccessControl.AccessControlType.Allow;

        // System, Administrators and Creator Owner are expected to read new key files; anyone
        // else granted read on them is an exposure
        var exposedTo = list
            .Where(rule => rule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow
                           && InheritedByFiles(rule)
                           && Effective(rule.FileSystemRights).HasFlag(System.Security.AccessControl.FileSystemRights.ListDirectory)
                           && !IsOneOf(rule, [SystemSid, AdministratorsSid, CreatorOwnerSid]))
            .Select(rule => rule.IdentityReference.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // decisive is non-null whenever createDenied is true. A null Unreadable marks the verdict
        // as established.
        return new Verdict(createAllowed, exposedTo, createDenied ? decisive!.IdentityReference.Value : null,
            createDenied && decisive!.IsInherited, null);
    }

    /// <summary>Expands the generic bits of an access mask into the specific rights they stand for.</summary>
    internal static System.Security.AccessControl.FileSystemRights Effective(System.Security.AccessControl.FileSystemRights rights)
    {
        // FileSystemRights is an int enum. Masking off the top four generic bits keeps only the
        // specific rights.
        var effective = rights & (System.Security.AccessControl.FileSystemRights)0x0FFF_FFFF; // all but the generic bits
        if (rights.HasFlag((System.Security.AccessControl.FileSystemRights)GenericAll))
            effective |= System.Security.AccessControl.FileSystemRights.FullControl;
        // 0x8000_0000 does not fit in an int, so this cast needs unchecked; the other generic bits
        // fit.
        if (rights.HasFlag(unchecked((System.Security.AccessControl.FileSystemRights)GenericRead)))
            effective |= System.Security.AccessControl.FileSystemRights.ListDirectory
                       | System.Security.AccessControl.FileSystemRights.ReadExtendedAttributes
                       | System.Security.AccessControl.FileSystemRights.ReadAttributes
                       | System.Security.AccessControl.FileSystemRights.ReadPermissions
                       | System.Security.AccessControl.FileSystemRights.Synchronize;
        // A rule holding only GENERIC_WRITE (0x4000_0000) has no specific bits. It still passes
        // the CreateFiles test once expanded here.
        if (rights.HasFlag((System.Security.AccessControl.FileSystemRights)GenericWrite))
            effective |= System.Security.AccessControl.FileSystemRights.CreateFiles
                       | System.Security.AccessControl.FileSystemRights.AppendData
                       | System.Security.AccessControl.FileSystemRights.WriteExtendedAttributes
                       | System.Security.AccessControl.FileSystemRights.WriteAttributes
                       | System.Security.AccessControl.FileSystemRights.ReadPermissions
                       | System.Security.AccessControl.FileSystemRights.Synchronize;
        if (rights.HasFlag((System.Security.AccessControl.FileSystemRights)GenericExecute))
            effective |= System.Security.AccessControl.FileSystemRights.ExecuteFile
                       | System.Security.AccessControl.FileSystemRights.ReadAttributes
                       | System.Security.AccessControl.FileSystemRights.ReadPermissions
                       | System.Security.AccessControl.FileSystemRights.Synchronize;
        return effective;
    }

    /// <summary>
    /// Identity values are SID strings when the rules come from Inspect; the comparison ignores
    /// case.
    /// </summary>
    static bool IsOneOf(System.Security.AccessControl.FileSystemAccessRule rule, IEnumerable<string> sids)
        => sids.Contains(rule.IdentityReference.Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>Reads the directory's ACL once and judges it; an unreadable ACL yields a verdict
    /// that carries the error message.</summary>
    public static Verdict Inspect(string path, string serviceSid)
    {
        try
        {
            // Rules are requested as SecurityIdentifiers so they compare against the SID constants
            // on any Windows language.
            return Judge(new DirectoryInfo(path).GetAccessControl(System.Security.AccessControl.AccessControlSections.Access)
                .GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier))
                .OfType<System.Security.AccessControl.FileSystemAccessRule>(), serviceSid);
        }
        catch (Exception ex)
        {
            // Any failure leaves CanCreateFiles false. Missing then suggests no grant for this
            // verdict.
            return new Verdict(false, [], null, false, ex.Message);
        }
    }

    /// <summary>Grants that would be needed: the create right for Everyone on the directory itself,
    /// only when the ACL was read, exposes no keys, and creating is neither allowed nor denied.</summary>
    public static List<Grant> Missing(Verdict verdict, string path)
    {
        var grants = new List<Grant>();
        // Nothing is proposed while the ACL is unknown or key files would be exposed;
        // RestoreCommands covers exposure.
        if (!verdict.Established || verdict.ExposesKeys) return grants;
        // A deny rule is left in place; CreateDeniedBy names its identity for the operator.
        if (!verdict.CanCreateFiles && verdict.CreateDeniedBy == null)
            grants.Add(new Grant("právo vytvárať súbory pre Everyone (iba adresár)",
                $"\"{path}\" /grant \"*{EveryoneSid}:(R,W)\" /C /Q"));
        return grants;
    }

    /// <summary>Commands that restore the directory: existing files first keep a copy of their
    /// inherited ACEs, then the directory drops the exposing grants and inheritance and gets
    /// Everyone (R,W) and Administrators (F).</summary>
    public static IReadOnlyList<string> RestoreCommands(string path, Verdict verdict)
    {
        // The exposing identities and the four standard ones are all removed before the fresh
        // grants. Distinct drops Everyone if it is already among the exposing ones.
        var revoke = verdict.NewFilesReadableBy
            .Concat([EveryoneSid, SystemSid, CreatorOwnerSid, AdministratorsSid])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(sid => $"*{sid}");

        // Order matters: existing key files first turn their inherited ACEs into explicit ones, so
        // they keep their access when the directory drops inheritance. Neither new grant carries
        // (OI) or (CI), so files created later inherit nothing from the directory.
        return
        [
            $"icacls \"{Path.Combine(path, "*")}\" /inheritance:d /C /Q",
            $"icacls \"{path}\" /remove:g {string.Join(" ", revoke)} /grant \"*{EveryoneSid}:(R,W)\" \"*{AdministratorsSid}:(F)\" /inheritance:r"
        ];
    }

    /// <summary>SID of an account name, or null when it cannot be resolved.</summary>
    public static string? SidOf(string account)
    {
        if (string.IsNullOrWhiteSpace(account)) return null;
        // An unknown account makes Translate throw; that becomes null.
        try { return ((System.Security.Principal.SecurityIdentifier)new System.Security.Principal.NTAccount(account).Translate(typeof(System.Security.Principal.SecurityIdentifier))).Value; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Falls back to the SID text itself, so a malformed or unmapped SID still yields something to
    /// display.
    /// </summary>
    public static string NameOf(string sid)
    {
        try { return ((System.Security.Principal.NTAccount)new System.Security.Principal.SecurityIdentifier(sid).Translate(typeof(System.Security.Principal.NTAccount))).Value; }
        catch (Exception) { return sid; }
    }

    /// <summary>InheritOnly rules apply only to children, not to the directory itself.</summary>
    internal static bool Inherits(System.Security.AccessControl.FileSystemAccessRule rule)
        => !rule.PropagationFlags.HasFlag(System.Security.AccessControl.PropagationFlags.InheritOnly);

    /// <summary>Only this kind of ACE reaches files created in the directory.</summary>
    internal static bool InheritedByFiles(System.Security.AccessControl.FileSystemAccessRule rule)
        => rule.InheritanceFlags.HasFlag(System.Security.AccessControl.InheritanceFlags.ObjectInherit);

    public sealed record Verdict(bool CanCreateFiles, IReadOnlyList<string> NewFilesReadableBy,
        string? CreateDeniedBy, bool CreateDenyIsInherited, string? Unreadable)
    {
        /// False when the ACL could not be read.
        public bool Established => Unreadable == null;

        public bool ExposesKeys => NewFilesReadableBy.Count > 0;

        /// <summary>
        /// Requires a readable ACL, the create right, and no exposure at once.
        /// </summary>
        public bool Ok => Established && CanCreateFiles && !ExposesKeys;
    }

    /// <summary>A grant described for the operator, with the icacls arguments that apply it.</summary>
    public sealed record Grant(string What, string Arguments)
    {
        /// <summary>The full icacls command line.</summary>
        public string CommandLine => $"icacls {Arguments}";
    }
}
