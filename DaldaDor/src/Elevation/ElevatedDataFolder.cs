namespace DaldaDor.Elevation;

using System.Security.AccessControl;
using System.Security.Principal;

/// <summary>
/// The elevated helper's handoff corridor: a fixed folder under
/// <c>%ProgramData%\DaldaDor</c> with subfolders for the saved baseline
/// (<c>baseline\original-network-config.json</c>), the helpers' results, and
/// the shared log directory.
///
/// The helper runs as SYSTEM, so the corridor is engineered so that nothing in
/// it can redirect the helper's writes or feed it a document an attacker
/// wrote: the root must be a direct path on a local drive with no reparse point
/// anywhere in its path, owned by a trusted principal and holding no rule that
/// lets a standard account write, and every entry under it must be owned the
/// same way.
///
/// <see cref="EnsureReady"/> is for the elevated helpers, which run as
/// Administrator or SYSTEM and so can put an untrusted corridor aside and
/// build a fresh one owned the trustworthy way. For that to be worth anything
/// the folder ABOVE the corridor must also be trusted: otherwise any account
/// can move the whole subtree aside, create its own tree under the old name,
/// and hand the helper a baseline or result file it wrote itself.
/// </summary>
public sealed class ElevatedDataFolder
{
    private const string BaselineFileName = "original-network-config.json";

    private readonly Func<SecurityIdentifier, bool> _trusted;
    private readonly bool _verifyParents;
    private readonly IReadOnlyList<SecurityIdentifier> _extraFullControl;

    /// <param name="trusted">
    /// Custom trust predicate for tests and restricted deployments; the
    /// production default is <see cref="TrustedFolder.IsTrustedPrincipal"/>.
    /// </param>
    /// <param name="verifyParents">
    /// Check that the folder ABOVE the corridor is also trusted. On by default.
    /// </param>
    /// <param name="extraFullControl">
    /// Principals granted full control of the corridor when it is created fresh,
    /// on top of SYSTEM and the Administrators group.
    /// </param>
    public ElevatedDataFolder(
        string root,
        Func<SecurityIdentifier, bool>? trusted = null,
        bool verifyParents = true,
        IReadOnlyList<SecurityIdentifier>? extraFullControl = null)
    {
        // Normalised once, so every later check and move works on the same absolute spelling.
        Root = Path.GetFullPath(root);
        _trusted = trusted ?? TrustedFolder.IsTrustedPrincipal;
        _verifyParents = verifyParents;
        // Empty by default, leaving only SYSTEM, Administrators and the read-only Users rule.
        _extraFullControl = extraFullControl ?? Array.Empty<SecurityIdentifier>();
    }

    /// <summary>
    /// The corridor under the machine's common application data folder.
    /// </summary>
    public static ElevatedDataFolder Default => new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DaldaDor"));

    public string Root { get; }
    public string BaselineDirectory => Path.Combine(Root, "baseline");
    public string ResultsDirectory => Path.Combine(Root, "results");
    public string LogsDirectory => Path.Combine(Root, "logs");
    public string BaselineFile => Path.Combine(BaselineDirectory, BaselineFileName);

    /// <summary>SID of the account currently running.</summary>
    public static string CurrentUserSid
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.User!.Value;
        }
    }

    /// <summary>
    /// Per-user apply result. Keyed by SID so a user's stale successful result can
    /// never be returned for the next user. <paramref name="userSid"/> defaults to
    /// the current account; the elevated helper passes the SID it was launched with.
    /// </summary>
    public string ApplyResultFile(string? userSid = null) =>
        Path.Combine(ResultsDirectory, "apply-result-" + (userSid ?? CurrentUserSid) + ".json");

    /// <summary>Per-user restore result. See <see cref="ApplyResultFile"/>.</summary>
    public string RestoreResultFile(string? userSid = null) =>
        Path.Combine(ResultsDirectory, "restore-result-" + (userSid ?? CurrentUserSid) + ".json");

    public string LogFile(string name) => Path.Combine(LogsDirectory, name);

    /// <summary>
    /// Whether the corridor can be used by the trusted helpers right now. This is
    /// a point-in-time observation, never a security boundary. Use
    /// <see cref="EnsureReady"/> whenever the caller may also need to create a
    /// missing corridor or consume a result.
    /// </summary>
    public bool IsTrustworthy => Directory.Exists(Root) && Inspect().Count == 0;

    /// <summary>
    /// Examine the corridor and list the principals and entries that make it
    /// unsafe to use — empty when it is trustworthy.
    /// </summary>
    public IReadOnlyList<string> Inspect()
    {
        var problems = new List<string>();

        // A differently spelled path handed to the helpers — the extended-length
        // \\?\ form, a DOS-device alias, a local-device UNC path to the same
        // drive, or a root folder that is itself a mount point — could point the
        // helper at a corridor this verifier has never inspected, so reject every
        // such spelling outright.
        try { SecureFile.RejectNonLocalPath(Root); }
        catch (UnsafeFileException e) { problems.Add(e.Message); return problems; }

        // The directory chain must be direct too: a mount point along it would
        // reach through another volume's ACLs.
        try { SecureFile.VerifyDirectoryChain(Root); }
        catch (UnsafeFileException e) { problems.Add(e.Message); return problems; }

        if (!Directory.Exists(Root))
        {
            problems.Add($"{Root} does not exist");
            return problems;
        }

        var files = new List<string>();
        var folders = new List<string>();
        Walk(Root, files, folders, problems);
        // The root itself is checked along with every entry found by Walk.
        problems.AddRange(TrustedFolder.FindProblemsFor(Root, files, folders, _trusted, false));

        if (_verifyParents)
        {
            problems.AddRange(TrustedFolder.FindAncestorProblems(Root, _trusted));
        }
        return problems;
    }

    public void VerifyOrThrow()
    {
        var problems = Inspect();
        if (problems.Count > 0)
        {
            throw new UnsafeFileException(
                $"The elevated data folder {Root} cannot be trusted: {string.Join("; ", problems)}");
        }
    }

    /// <summary>
    /// Make the corridor usable, repairing it where possible. Only a genuinely
    /// untrustworthy corridor is put aside — renamed to a <c>.rejected-*</c>
    /// sibling, where it can never be reused, so the evidence of its suspect
    /// contents survives for diagnosis. A corridor that stays unreadable through
    /// a short settling window (ACL access denied, a transient sharing violation)
    /// throws instead.
    /// </summary>
    public void EnsureReady()
    {
        // Validate the syntax first: a reparse-crossing root could otherwise
        // place the move-aside below in a foreign volume.
        SecureFile.RejectNonLocalPath(Root);

        // Only the parent chain is checked here, since the root may not exist yet or may be about
        // to be moved aside.
        SecureFile.VerifyDirectoryChain(Path.GetDirectoryName(Root)
            ?? throw new UnsafeFileException($"{Root} has no parent folder"));

        // The folder above the corridor must be settled too before anything
        // below is replaced — otherwise an unprivileged account can move the
        // whole subtree aside under the helper's feet and leave a forged one.
        if (_verifyParents)
        {
            var parentProblems = TrustedFolder.FindAncestorProblems(Root, _trusted);
            if (parentProblems.Count > 0)
            {
                throw new UnsafeFileException(
                    $"The folder above {Root} can be replaced by an untrusted account: {string.Join("; ", parentProblems)}");
            }
        }

        // IsTrustworthy cannot gate this decision: it returns false just as much
        // because the corridor does not EXIST as because it has been tampered
        // with.
        //
        // A corridor whose ROOT is a file or a link counts as existing too, since
        // Directory.Exists is false for a file-typed link.
        var rootExists = Directory.Exists(Root) || File.Exists(Root) || SecureFile.IsLinkEntry(Root);
        if (rootExists)
        {
            // A file or a link where the corridor should be has nothing to
            // examine and nothing of the user's to preserve — the corridor is
            // moved aside and a fresh one built.
            if (File.Exists(Root) || SecureFile.IsLinkEntry(Root))
            {
                MoveAside();
                rootExists = false;
            }
            else
            {
                // Definite problems move the corridor aside; problems that are
                // only "could not be read" throw without a rename, because the
                // rename is itself a write.
                var settled = InspectSettled();
                // One definite problem outweighs any number of read failures in the same list.
                if (settled.Any(IsDefinite))
                {
                    MoveAside();
                    rootExists = false;
                }
                else if (settled.Count > 0)
                {
                    throw new UnsafeFileException(
                        $"The folder {Root} could not be checked right now " +
                        $"({string.Join("; ", settled)}); nothing was changed, try again.");
                }
            }
        }

        if (!rootExists)
        {
            CreateFresh();
        }

        // Subfolders inherit the protected ACL of a fresh root; in a kept root they inherit what
        // is already there and are checked by VerifyOrThrow.
        foreach (string subfolder in new[] { BaselineDirectory, ResultsDirectory, LogsDirectory })
        {
            if (!Directory.Exists(subfolder))
            {
                Directory.CreateDirectory(subfolder);
            }
        }

        // Final check after creation, so a race that changed the corridor meanwhile still fails
        // here.
        VerifyOrThrow();
    }

    /// <summary>
    /// "Could not be…" read problems are transient (the file's ACL was denied
    /// or it was mid-copy); anything else is a verdict.
    /// </summary>
    private static bool IsDefinite(string problem) =>
        !problem.Contains("could not be", StringComparison.Ordinal);

    /// <summary>
    /// The corridor's problems, waiting out momentary transients: only a
    /// DEFINITE verdict — or a corridor that reads clean within the window —
    /// is final.
    /// </summary>
    private IReadOnlyList<string> InspectSettled()
    {
        var problems = Inspect();
        // At most five inspections with 250 ms between, about one second; stops early once any
        // problem is definite or none remain.
        for (int retry = 0; retry < 4 && problems.Count > 0
                            && !problems.Any(IsDefinite); retry++)
        {
            Thread.Sleep(250);
            problems = Inspect();
        }
        return problems;
    }

    private void MoveAside()
    {
        // A unique name, so a previously rejected corridor can never collide
        // with the new one being moved aside. Deliberately NOT deleted: its
        // ACLs are exactly the evidence of who made it and how.
        var moveAside = Root + ".rejected-" + Guid.NewGuid().ToString("N");

        // A directory link also satisfies Directory.Exists, so EnsureReady only calls this for a
        // plain directory after ruling links out.
        if (Directory.Exists(Root) && !File.Exists(Root))
        {
            Directory.Move(Root, moveAside);
        }
        else
        {
            // A file or a link: a FILE move does not follow the link.
            File.Move(Root, moveAside);
        }
    }

    private void CreateFresh()
    {
        var security = new DirectorySecurity();
        // Inheritance from ProgramData is cut off so only the rules below apply to the corridor.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        // Both flags carry the rules to every subfolder and file created later.
        var inheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl, inheritance,
            PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), FileSystemRights.FullControl, inheritance,
            PropagationFlags.None, AccessControlType.Allow));
        // Users can read but not write, so standard accounts can see results but cannot plant
        // files.
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.ReadAndExecute, inheritance,
            PropagationFlags.None, AccessControlType.Allow));

        foreach (var principal in _extraFullControl)
        {
            security.AddAccessRule(new FileSystemAccessRule(
                principal, FileSystemRights.FullControl, inheritance,
                PropagationFlags.None, AccessControlType.Allow));
        }

        // The ACL is applied at creation, leaving no moment when the folder exists with inherited
        // rights.
        new DirectoryInfo(Root).Create(security);
    }

    private static void Walk(
        string directory, List<string> files, List<string> folders, List<string> problems)
    {
        IEnumerable<string> entries;
        try
        {
            // Materialised inside the try so enumeration errors are caught here, not mid-loop.
            entries = Directory.EnumerateFileSystemEntries(directory).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Wording contains "could not be" so EnsureReady treats it as transient and retries
            // instead of moving aside.
            problems.Add($"{directory} could not be listed ({ex.Message})");
            return;
        }

        foreach (var entry in entries)
        {
            // An atomic-write temp file — a regular, non-link file whose name
            // starts with a dot and ends in ".tmp" — is skipped.
            string name = Path.GetFileName(entry);
            // Only plain files are skipped; a link with such a name still falls through and is
            // reported.
            if (name.StartsWith('.') && name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
                && File.Exists(entry) && !SecureFile.IsLinkEntry(entry))
            {
                continue;
            }

            // A link is judged BEFORE any type attribute: a symlink to a
            // directory also reads as a directory, and walking through it would
            // reach outside the corridor. Nothing in the corridor is ever
            // legitimately a link, so it fails closed as its own problem.
            if (SecureFile.IsLinkEntry(entry))
            {
                problems.Add($"{entry} is a link");
            }
            else if (Directory.Exists(entry))
            {
                folders.Add(entry);
                Walk(entry, files, folders, problems);
            }
            else
            {
                files.Add(entry);
            }
        }
    }
}
