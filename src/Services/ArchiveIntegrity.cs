using System;
using System.IO;
using System.IO.Compression;
using LanteRix.Resources;

namespace LanteRix.Services;

/// <summary>
/// Checks that a downloaded <c>.nupkg</c> (a zip) is really there and really a complete archive
/// before anything is asked to open it. A <c>.nupkg</c> that cannot be opened simply did not
/// download properly, and saying that plainly is kinder than a stack trace.
/// </summary>
public static class ArchiveIntegrity
{
    /// <summary>Whether the archive is whole, and if not, what is wrong with it.</summary>
    public sealed record Verdict(bool Ok, int Entries, long UnpackedBytes, string? Problem)
    {
        public string Report => Ok
            ? Format("Archive_Report", Entries, UnpackedBytes)
            : Problem ?? Text("Archive_Unreadable");
    }

    public static Verdict Verify(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return new Verdict(false, 0, 0, Text("Archive_Missing"));
        }

        FileInfo file;
        try
        {
            file = new FileInfo(path);
            if (!file.Exists)
            {
                return new Verdict(false, 0, 0, Format("Archive_NotThere", path));
            }

            if (file.Length == 0)
            {
                return new Verdict(false, 0, 0, Format("Archive_Empty", path));
            }
        }
        catch (Exception ex)
        {
            return new Verdict(false, 0, 0, Format("Archive_NotRead", path, ex.Message));
        }

        if (!BeginsLikeAnArchive(path))
        {
            return new Verdict(false, 0, 0, Format("Archive_NotAnArchive", path));
        }

        try
        {
            using var zip = ZipFile.OpenRead(path);
            var entries = zip.Entries.Count;
            long unpacked = 0;
            foreach (var entry in zip.Entries)
            {
                unpacked += entry.Length;
            }

            return entries == 0
                ? new Verdict(false, 0, 0, Format("Archive_NoEntries", path))
                : new Verdict(true, entries, unpacked, null);
        }
        catch (InvalidDataException)
        {
            // The classic sign of a download cut off part-way: a readable header, a missing end.
            return new Verdict(false, 0, 0, Format("Archive_Incomplete", path, file.Length));
        }
        catch (Exception ex)
        {
            return new Verdict(false, 0, 0, Format("Archive_NotRead", path, ex.Message));
        }
    }

    // Every zip begins with "PK".
    private static bool BeginsLikeAnArchive(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return stream.ReadByte() == (byte)'P' && stream.ReadByte() == (byte)'K';
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Whether the archive holds a given file (<c>tools/install.ps1</c>, say).</summary>
    public static bool Contains(string path, string entry)
    {
        return Find(path, entry) is not null;
    }

    /// <summary>Pulls one file out of the archive, to where it can be run from.</summary>
    public static bool Extract(string path, string entry, string destination)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            using var zip = ZipFile.OpenRead(path);
            var match = Find(zip, entry);
            if (match is null)
            {
                return false;
            }

            match.ExtractToFile(destination, true);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static ZipArchiveEntry? Find(string path, string entry)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            using var zip = ZipFile.OpenRead(path);
            return Find(zip, entry);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static ZipArchiveEntry? Find(ZipArchive archive, string entry)
    {
        var wanted = Normalise(entry);
        foreach (var candidate in archive.Entries)
        {
            if (string.Equals(Normalise(candidate.FullName), wanted, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return null;
    }

    // Zip entries may use "/" or "\"; a caller asks with slashes.
    private static string Normalise(string path)
    {
        return path.Replace('\\', '/').TrimStart('/');
    }

    private static string Text(string key)
    {
        return LocalizationManager.Instance[key];
    }

    private static string Format(string key, params object[] arguments)
    {
        var template = Text(key);
        try
        {
            return string.Format(template, arguments);
        }
        catch (FormatException)
        {
            return template;
        }
    }
}
