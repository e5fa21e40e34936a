/*
 * Points one named shortcut in the all-users Desktop or Start Menu Programs folder at a new
 * program, or deletes it, checking each object it acts on through an open handle. Run validates
 * the arguments and picks the folder. Adjust opens and checks every directory from the drive root
 * down and keeps those handles open until it finishes. It opens the shortcut without following
 * reparse points and copies it into the helper's own folder, where EditSnapshot edits it through
 * the shell's shortcut object. Adjust then swaps the edited copy in through a temporary file and
 * handle-based renames, or deletes the original when removing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Microsoft.CSharp.RuntimeBinder;
internal static class FramePowerPublicShortcuts
{
    /// <summary>
    /// OpenReparse makes CreateFile open a reparse point itself rather than its target, so Check
    /// sees the reparse attribute and refuses it.
    /// </summary>
    const uint Read = 0x80000000, Write = 0x40000000, Delete = 0x00010000, OpenReparse = 0x00200000, OpenDirectory = 0x02000000;
    const string LinkName = "TeltaBex FramePower Tool.lnk";
    [DllImport("kernel32.dll", EntryPoint = "CreateFile", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
    static extern bool GetFileInformationByHandle(SafeFileHandle handle, out Info info);
    [DllImport("kernel32.dll", EntryPoint = "SetFileInformationByHandle", SetLastError = true)]
    static extern bool SetFileInformationByHandle(SafeFileHandle handle, int kind, IntPtr data, uint size);
    /// <summary>
    /// Throws with the last Win32 error instead of returning an invalid handle, so callers never
    /// need to test the result.
    /// </summary>
    static SafeFileHandle Open(string path, uint access, uint share, uint mode, uint flags)
    {
        SafeFileHandle h = CreateFile(path, access, share, IntPtr.Zero, mode, flags, IntPtr.Zero);
        if (h.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot open " + path);
        return h;
    }
    /// <summary>
    /// Reads attributes through the handle, so the checked object is exactly the one later renamed
    /// or deleted, not a path resolved again.
    /// </summary>
    static Info Check(SafeFileHandle handle, bool directory)
    {
        Info i;
        if (!GetFileInformationByHandle(handle, out i)) throw new Win32Exception(Marshal.GetLastWin32Error());
        // A reparse point, or a file where a directory is expected or the reverse, is refused. A
        // file must also have exactly one link, so a hard link to some other file is refused.
        if ((i.Attr & FileAttributes.ReparsePoint) != 0 || ((i.Attr & FileAttributes.Directory) == 0) == directory || (!directory && i.Links != 1))
            throw new IOException("Expected a regular, unlinked Windows shortcut or directory.");
        return i;
    }
    static void Rename(SafeFileHandle handle, string destination)
    {
        byte[] bytes = Encoding.Unicode.GetBytes("\\\\?\\" + destination);
        // Example on 64-bit: destination C:\a.lnk becomes \\?\C:\a.lnk, 12 chars or 24 bytes; the
        // length field sits at 16, the name at 20, and total is 20+24+2=46.
        int lengthOffset = IntPtr.Size * 2, nameOffset = lengthOffset + 4;
        int total = nameOffset + bytes.Length + 2;
        IntPtr info = Marshal.AllocHGlobal(total);
        try
        {
            // Zero-fills the buffer so every field not written below stays zero and the name is
            // followed by two zero bytes.
            Marshal.Copy(new byte[total], 0, info, total);
            Marshal.WriteInt32(info, lengthOffset, bytes.Length);
            Marshal.Copy(bytes, 0, IntPtr.Add(info, nameOffset), bytes.Length);
            // Renames the open file itself, so the object moved is the one already checked.
            if (!SetFileInformationByHandle(handle, 3, info, (uint) total))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally { Marshal.FreeHGlobal(info); }
    }
    static void Remove(SafeFileHandle handle)
    {
        IntPtr info = Marshal.AllocHGlobal(1);
        try
        {
            // A single byte set to 1 marks the open file for deletion; this needs delete access on
            // the handle.
            Marshal.WriteByte(info, 1);
            if (!SetFileInformationByHandle(handle, 4, info, 1)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally { Marshal.FreeHGlobal(info); }
    }
    static bool Equal(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    static bool EditSnapshot(string file, string priorTarget, string target, bool remove)
    {
        object shell = null, link = null;
        try
        {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            link = ((dynamic)shell).CreateShortcut(file);
            // A shortcut not pointing at the expected prior program is left alone.
            if (!Equal((string)((dynamic)link).TargetPath, priorTarget)) return false;
            // Removal is confirmed only for a shortcut without extra arguments; nothing is saved.
            if (remove) return string.IsNullOrEmpty((string)((dynamic)link).Arguments);
            string workingDirectory = (string)((dynamic)link).WorkingDirectory, icon = (string)((dynamic)link).IconLocation;
            ((dynamic)link).TargetPath = target;
            // The working directory follows the program only if it was empty or was the prior
            // program's folder, ignoring a trailing backslash.
            if (string.IsNullOrEmpty(workingDirectory) || Equal(workingDirectory.TrimEnd('\\'), Path.GetDirectoryName(priorTarget)))
                ((dynamic)link).WorkingDirectory = Path.GetDirectoryName(target);
            // Example: icon "C:\v\old\app.exe",1 splits at the last comma; the quote-trimmed file
            // equals the prior target, so it becomes the new target with ,1 kept.
            int comma = icon.LastIndexOf(',');
            string iconFile = comma >= 0 ? icon.Substring(0, comma) : icon;
            if (Equal(iconFile.Trim('"'), priorTarget)) ((dynamic)link).IconLocation = target + (comma >= 0 ? icon.Substring(comma) : ",0");
            ((dynamic)link).Save();
            Marshal.FinalReleaseComObject(link); link = null;
            // Reloads the saved file to confirm the new target was written.
            link = ((dynamic) shell).CreateShortcut(file);
            return Equal((string) ((dynamic) link).TargetPath, target);
        }
        finally
        {
            if (link != null) Marshal.FinalReleaseComObject(link);
            if (shell != null) Marshal.FinalReleaseComObject(shell);
        }
    }
    internal static bool Adjust(string folder, string prior, string target, string privateFolder, bool remove)
    {
        folder = Path.GetFullPath(folder);
        string root = Path.GetPathRoot(folder);
        // Accepts only a drive-letter root such as C:\ and an existing folder.
        if (root.Length != 3 || root[1] != ':' || !Directory.Exists(folder)) throw new IOException("Expected a local Windows known folder");
        var components = new Stack<DirectoryInfo>();
        // Pushing from the folder up to its root makes the stack enumerate root first.
        for (DirectoryInfo scan = new DirectoryInfo(folder); scan != null; scan = scan.Parent) components.Push(scan);
        var directories = new Stack<SafeFileHandle>();
        // The random stem keeps the snapshot, temporary and backup names unique for each run.
        string stem = Guid.NewGuid().ToString("N"), path = Path.Combine(folder, LinkName), replacement = Path.Combine(privateFolder, stem + ".lnk");
        bool replacementCreated = false;
        Info info;
        try
        {
            foreach (DirectoryInfo part in components)
            {
                // Each directory handle stays open until the finally block, so each level is
                // checked and then held for the rest of the run.
                SafeFileHandle dir = Open(part.FullName, 0x80, 3, 3, OpenDirectory | OpenReparse);
                directories.Push(dir);
                Check(dir, true);
            }
            using (SafeFileHandle original = Open(path, Read | Delete, 1, 3, OpenReparse))
            {
                info = Check(original, false);
                // Only a shortcut between 1 byte and 1 MiB is processed.
                if (info.SizeHigh != 0 || info.SizeLow == 0 || info.SizeLow > 1048576) return false;
                using (var input = new FileStream(original, FileAccess.Read))
                {
                    // CreateNew fails if the name exists; the flag is set before copying so a
                    // failed copy is still deleted.
                    using (FileStream copy = new FileStream(replacement, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { replacementCreated = true; input.CopyTo(copy); }
                    if (!EditSnapshot(replacement, prior, target, remove)) return false;
                    if (remove) { Remove(original); return true; }
                    // The temporary file is created in the target folder so it can be renamed into
                    // place.
                    string tmp = Path.Combine(folder, ".teltabex-new-" + stem + ".tmp");
                    string backup = Path.Combine(folder, ".teltabex-backup-" + stem + ".lnk");
                    using (SafeFileHandle temporary = Open(tmp, Write | 0x00040000 | Delete, 1, 1, OpenReparse))
                    {
                        bool committed = false;
                        using (var output = new FileStream(temporary, FileAccess.Write))
                        {
                            try
                            {
                                using (FileStream source = File.OpenRead(replacement)) source.CopyTo(output);
                                output.Flush(true);
                                var security = new FileSecurity();
                                // Only the access rules of the original are copied onto the new
                                // file.
                                security.SetSecurityDescriptorBinaryForm(input.GetAccessControl().GetSecurityDescriptorBinaryForm(), AccessControlSections.Access);
                                output.SetAccessControl(security);
                                // The original moves aside to the backup name first; if moving the
                                // new file in fails, the original is renamed back.
                                Rename(original, backup);
                                try { Rename(temporary, path); committed = true; }
                                catch { Rename(original, path); throw; }
                                // The original handle now refers to the backup, so this deletes
                                // the backup.
                                Remove(original);
                            }
                            finally { if (!committed) Remove(temporary); }
                        }
                    }
                }
                return true;
            }
        }
        finally
        {
            // The nested finally releases every directory handle even if deleting the snapshot
            // throws.
            try { if (replacementCreated) File.Delete(replacement); }
            finally { while (directories.Count != 0) directories.Pop().Dispose(); }
        }
    }
    internal static int Run(string[] args)
    {
        // Exit code 2 means bad arguments; args[0] selects removal, args[2] is the prior target
        // and args[3] the new one.
        if (args.Length != 4 || (args[1] != "desktop" && args[1] != "startmenu")) return 2;
        string destination = FramePowerUserShortcuts.CheckTarget(args[3]), priorTarget = FramePowerUserShortcuts.CheckTarget(args[2]);
        // SECURITY: Both endpoints must be the authorized 0.9.200 directories, never arbitrary current-user redirected locations.
        if (!Equal(Path.GetFileName(Path.GetDirectoryName(destination)), "0.9.200") || !Equal(Path.GetDirectoryName(Path.GetDirectoryName(priorTarget)), Path.GetDirectoryName(Path.GetDirectoryName(destination))) || !Equal(Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(destination))), "versions") || !File.Exists(destination)) return 2;
        // The common, all-users folders are used, not the current user's.
        string folder = Environment.GetFolderPath(args[1] == "desktop" ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.CommonPrograms);
        string helper = Path.GetDirectoryName(typeof(FramePowerPublicShortcuts).Assembly.Location);
        // The helper's own directory holds the private snapshot; 3 means the shortcut did not
        // match or was refused.
        return Adjust(folder, priorTarget, destination, helper, args[0] == "--public-remove") ? 0 : 3;
    }
    /// <summary>
    /// Field order follows the Win32 record filled by GetFileInformationByHandle; Links counts hard
    /// links.
    /// </summary>
    struct Info { public FileAttributes Attr; public uint CreatedLow, CreatedHigh, AccessLow, AccessHigh, WriteLow, WriteHigh, Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }
}
