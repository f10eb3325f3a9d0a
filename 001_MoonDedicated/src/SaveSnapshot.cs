/*
 * Copies a world directory into a uniquely named folder under runtime/snapshots and returns its
 * path. Create copies into a .part staging folder and renames it only after Copy finishes, so the
 * final name never points at a partial copy. Any failure deletes the staging folder and rethrows.
 */
using System;
using System.IO;

namespace MoonDedicated;

internal static class SaveSnapshot
{
    public static string Create(string source, string runtime)
    {
        var root = Path.Combine(runtime, "snapshots");
        Directory.CreateDirectory(root);
        var final = Path.Combine(root, Guid.NewGuid().ToString("N"));
        var staging = final + ".part";
        try
        {
            Copy(source, staging);
            Directory.Move(staging, final);
            return final;
        }
        catch
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            throw;
        }
    }
    private static void Copy(string source, string target)
    {
        // Links are refused at the root and at every entry, so the copy never leaves the source
        // tree.
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) throw new IOException("Snapshot cannot follow directory links");
        Directory.CreateDirectory(target);
        foreach (var entry in Directory.GetFileSystemEntries(source))
        {
            var attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Snapshot cannot follow links");
            var destination = Path.Combine(target, Path.GetFileName(entry));
            if ((attributes & FileAttributes.Directory) != 0) { Copy(entry, destination); continue; }
            // Size and last-write time are taken before and after the copy, and the copy's length
            // is checked too; if the game grows a 4000-byte save to 4100 bytes mid-copy, this
            // throws and Create discards the whole snapshot.
            var before = new FileInfo(entry); var size = before.Length; var modified = before.LastWriteTimeUtc;
            using (var input = new FileStream(entry, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                input.CopyTo(output);
            var after = new FileInfo(entry);
            if (size != after.Length || modified != after.LastWriteTimeUtc || new FileInfo(destination).Length != size)
                throw new IOException("World changed while creating snapshot: " + Path.GetFileName(entry));
        }
    }
}
