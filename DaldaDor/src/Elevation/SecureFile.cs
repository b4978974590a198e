namespace DaldaDor.Elevation;

using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

/// <summary>
/// File access for the elevated helpers that never follows a link, refuses odd path spellings,
/// caps what it reads, checks who owns what it reads, and replaces files in one step.
/// </summary>
public static class SecureFile
{
    /// <summary>
    /// Refuses anything but a plain, already normalised path on a fixed local drive
    /// (<c>C:\…</c>): no <c>\\?\</c> or <c>\\.\</c> device form, no UNC share, no alternate
    /// data stream and no <c>..</c>.
    /// </summary>
    public static void RejectNonLocalPath(string path)
    {
        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new UnsafeFileException($"{path} is not a valid path ({ex.Message})");
        }

        var plain = path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] == '\\'
            && path.IndexOf(':', 2) < 0
            && string.Equals(full.TrimEnd('\\'), path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        if (!plain)
        {
            throw new UnsafeFileException($"{path} is not a plain path on a local drive");
        }
        if (new DriveInfo(path[..3]).DriveType != DriveType.Fixed)
        {
            throw new UnsafeFileException($"{path} is not on a fixed local drive");
        }
    }

    /// <summary>
    /// Refuses a path with a link or mount point anywhere along it, the path itself included.
    /// Parts that don't exist yet are not links.
    /// </summary>
    public static void VerifyDirectoryChain(string path)
    {
        for (var directory = Path.GetFullPath(path); directory is not null; directory = Path.GetDirectoryName(directory))
        {
            if (IsLinkEntry(directory))
            {
                throw new UnsafeFileException($"{directory} is a link or mount point");
            }
        }
    }

    /// <summary>Whether the entry itself is a link, junction or mount point; false when it doesn't exist.</summary>
    public static bool IsLinkEntry(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads a file of at most <paramref name="maxBytes"/> that is not a link and whose owner
    /// <paramref name="ownerAllowed"/> accepts (a trusted principal when null).
    /// </summary>
    public static string ReadAllText(string path, int maxBytes, Func<SecurityIdentifier, bool>? ownerAllowed = null)
    {
        if (IsLinkEntry(path))
        {
            throw new UnsafeFileException($"{path} is a link");
        }
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        CheckOwner(stream, path, ownerAllowed ?? TrustedFolder.IsTrustedPrincipal);

        // One byte more than allowed is read, so a file that grew past the cap is caught too.
        var bytes = new byte[maxBytes + 1];
        var read = stream.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);
        if (read > maxBytes)
        {
            throw new UnsafeFileException($"{path} is larger than {maxBytes} bytes");
        }
        using var reader = new StreamReader(new MemoryStream(bytes, 0, read), Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Writes a hidden temporary file beside <paramref name="path"/>, flushes it to disk and moves
    /// it over the target, so a reader sees the old file or the new one and never half of one.
    /// </summary>
    public static void WriteAllTextAtomic(string path, string text)
    {
        var full = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(full) ?? throw new UnsafeFileException($"{path} has no folder");
        VerifyDirectoryChain(directory);
        if (IsLinkEntry(full))
        {
            throw new UnsafeFileException($"{path} is a link");
        }

        // A dot name ending in ".tmp" is what the data folder's inspection passes over mid-write.
        var temp = Path.Combine(directory, "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(new UTF8Encoding(false).GetBytes(text));
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, full, overwrite: true);
        }
        finally
        {
            try { File.Delete(temp); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Appends one line to a log that is not a link and, when it already exists, is owned by a
    /// trusted principal. A log that would pass <paramref name="maxBytes"/> starts over.
    /// </summary>
    public static void AppendLine(string path, string line, int maxBytes)
    {
        if (IsLinkEntry(path))
        {
            throw new UnsafeFileException($"{path} is a link");
        }
        var bytes = Encoding.UTF8.GetBytes(line + Environment.NewLine);
        using var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
        // A log planted by another account in a shared folder (such as Windows\Temp) is not written.
        CheckOwner(stream, path, TrustedFolder.IsTrustedPrincipal);
        if (stream.Length + bytes.Length > maxBytes)
        {
            stream.SetLength(0);
        }
        stream.Seek(0, SeekOrigin.End);
        stream.Write(bytes);
    }

    /// <summary>
    /// The owner is read from the open handle, so the file checked is the file used. Ownership is
    /// a Windows notion; elsewhere there is nothing to check.
    /// </summary>
    private static void CheckOwner(FileStream stream, string path, Func<SecurityIdentifier, bool> allowed)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        var owner = stream.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        if (owner is null || !allowed(owner))
        {
            throw new UnsafeFileException($"{path} is owned by {owner?.Value ?? "no account"}, which may not supply it");
        }
    }
}
