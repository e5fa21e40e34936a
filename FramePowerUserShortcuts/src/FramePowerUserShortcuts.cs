/*
 * Creates, retargets and removes this tool's per-user Start menu and desktop shortcuts, and writes
 * a list of local person accounts. Main dispatches on its arguments: --list gathers accounts from
 * NetUserEnum and the registry profile list, while --apply (reading machine policy from the
 * registry) and --cleanup (taking the target path directly) both go through Apply, which refuses
 * elevated or non-person tokens. Apply first retargets taskbar pins that point into an older
 * versions folder, then calls AdjustLink for the Start menu and desktop folders. A link is only
 * replaced or deleted after RemoveOwnedLink finds the Description marker and a matching or earlier
 * target. New links are written under a temporary name and renamed into place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

internal static class FramePowerUserShortcuts
{
    internal const string ProgramName = "TeltaBex FramePower Tool";
    /// <summary>
    /// Written into every link this code creates; RemoveOwnedLink requires an exact match before it
    /// deletes or replaces a link, so links without it are left alone.
    /// </summary>
    internal const string Description = ProgramName + " [TeltaBex user shortcut 3F56C049-5C90-49D1-927C-EB372796FD51]";
    /// <summary>
    /// Policy key read from the 64-bit HKLM view by Apply; it holds Target, Mode, SelectedSids,
    /// Desktop and StartMenu.
    /// </summary>
    private const string PolicyPath = @"Software\TeltaBex\FramePower Tool\UserShortcuts";
    private const string ProfilesPath = @"Software\Microsoft\Windows NT\CurrentVersion\ProfileList";
    /// <summary>
    /// Sequential Unicode layout matching the level-20 records NetUserEnum returns;
    /// EnumerateAccounts steps through the returned buffer by its marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct LocalUser
    {
        public string Name;
        public string FullName;
        public string Comment;
        public uint Flags;
        public uint UserId;
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserEnum(
        string server,
        int level,
        int filter,
        out IntPtr buffer,
        int size,
        out int count,
        out int total,
        ref uint resume);
    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);
    [DllImport("advapi32.dll", SetLastError=true)]
    private static extern bool GetTokenInformation(
        IntPtr token,
        int kind,
        out int value,
        int size,
        out int needed);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern SafeFileHandle CreateFile(
        string path,
        uint access,
        uint share,
        IntPtr security,
        uint disposition,
        uint flags,
        IntPtr template);
    /// <summary>
    /// Receives the attributes and reparse tag of an open handle from GetFileInformationByHandleEx
    /// with class 9.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileTag
    {
        public FileAttributes Attributes;
        public uint ReparseTag;
    }
    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern bool GetFileInformationByHandleEx(
        SafeFileHandle file,
        int kind,
        out FileTag tag,
        int size);
    /// <summary>
    /// Called with class 4 and a single byte of 1 to mark the open file for deletion when its
    /// handle closes.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern bool SetFileInformationByHandle(
        SafeFileHandle file,
        int kind,
        ref byte data,
        int size);
    [DllImport("shell32.dll", CharSet=CharSet.Unicode)]
    private static extern void SHChangeNotify(int eventId, uint flags, string item, IntPtr unused);

    /// <summary>
    /// Accepts only SID strings that name a real person account, so other account SIDs are kept out
    /// of account lists and selections. Malformed text makes the constructor throw
    /// ArgumentException, which is reported as false.
    /// </summary>
    internal static bool PersonSid(string text)
    {
        try
        {
            SecurityIdentifier sid = new SecurityIdentifier(text);
            // Text that parses but differs from the canonical form, apart from letter case, is
            // rejected.
            if (!String.Equals(text, sid.Value, StringComparison.OrdinalIgnoreCase)) return false;
            // SIDs with this prefix skip the account-SID test and must have exactly eight
            // dash-separated parts, e.g. S-1-12-1-a-b-c-d.
            if (sid.Value.StartsWith("S-1-12-1-", StringComparison.Ordinal))
                return sid.Value.Split('-').Length == 8;
            if (!sid.IsAccountSid()) return false;
            // The final part is the relative ID; for S-1-5-21-1-2-3-503 it is "503", which is
            // rejected.
            string last = sid.Value.Substring(sid.Value.LastIndexOf('-') + 1);
            return last != "502" && last != "503" && last != "504";
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
    /// <summary>
    /// Returns null instead of throwing when the SID cannot be mapped to an account name.
    /// </summary>
    private static string DisplayAccount(SecurityIdentifier sid)
    {
        try { return sid.Translate(typeof(NTAccount)).Value; }
        catch (IdentityNotMappedException) { return null; }
        catch (SystemException) { return null; }
    }
    /// <summary>
    /// Builds a SID to account-name map with case-insensitive keys. Local accounts come first;
    /// profile-list entries are then added only for SIDs that are not already present and not
    /// hidden.
    /// </summary>
    private static IDictionary<string, string> EnumerateAccounts()
    {
        Dictionary<string, string> accounts =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> hidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        uint resume = 0;
        int status;
        do
        {
            IntPtr buffer;
            int count;
            int total;
            // The resume handle carries the position between calls, and status 234 repeats the
            // loop to fetch the next batch.
            status = NetUserEnum(null, 20, 0x0002, out buffer, -1, out count, out total, ref resume);
            try
            {
                // Any other nonzero status throws, but the finally block still frees the buffer.
                if (status != 0 && status != 234) throw new Win32Exception(status);
                int size = Marshal.SizeOf(typeof(LocalUser));
                for (int index = 0; index < count; index++)
                {
                    LocalUser account = (LocalUser)Marshal.PtrToStructure(
                        IntPtr.Add(buffer, index * size), typeof(LocalUser));
                    NTAccount candidate = new NTAccount(Environment.MachineName, account.Name);
                    SecurityIdentifier sid;
                    try { sid = (SecurityIdentifier)candidate.Translate(typeof(SecurityIdentifier)); }
                    catch (IdentityNotMappedException) { continue; }
                    if (!PersonSid(sid.Value)) continue;
                    // Accounts with flag 0x0002 are not listed, and recording them in hidden also
                    // keeps their profiles out of the later registry pass.
                    if ((account.Flags & 0x0002) != 0) hidden.Add(sid.Value);
                    else accounts[sid.Value] = candidate.Value;
                }
            }
            finally { if (buffer != IntPtr.Zero) NetApiBufferFree(buffer); }
        }
        while (status == 234);

        // The 64-bit view reads the real profile list even from a 32-bit process.
        using (RegistryKey view = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey profiles = view.OpenSubKey(ProfilesPath))
        {
            if (profiles == null) return accounts;
            foreach (string text in profiles.GetSubKeyNames())
            {
                if (!PersonSid(text) || accounts.ContainsKey(text) || hidden.Contains(text)) continue;
                using (RegistryKey key = profiles.OpenSubKey(text))
                {
                    string path = key == null ? null : key.GetValue("ProfileImagePath") as string;
                    // Profiles whose folder no longer exists on disk are skipped.
                    if (String.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) continue;
                }
                string account = DisplayAccount(new SecurityIdentifier(text));
                // Names that cannot be mapped, and names ending in "$", are left out.
                if (!String.IsNullOrWhiteSpace(account) &&
                    !account.EndsWith("$", StringComparison.Ordinal))
                    accounts[text] = account;
            }
        }
        return accounts;
    }
    /// <summary>
    /// Writes a UTF-16 INI-style file: a Count line, then one [AccountN] section per account,
    /// numbered from 0 and sorted by name, then by SID.
    /// </summary>
    internal static void WriteAccounts(string output, IDictionary<string, string> accounts)
    {
        // CreateNew makes the call throw if the output file already exists, rather than
        // overwriting it.
        using (FileStream target = new FileStream(
            output, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (StreamWriter writer = new StreamWriter(target, Encoding.Unicode))
        {
            writer.WriteLine("[Accounts]");
            writer.WriteLine("Count=" + accounts.Count.ToString(CultureInfo.InvariantCulture));
            int index = 0;
            foreach (KeyValuePair<string, string> account in accounts
                         .OrderBy(a => a.Value, StringComparer.OrdinalIgnoreCase)
                         .ThenBy(a => a.Key, StringComparer.Ordinal))
            {
                // Rechecked here because callers can pass any dictionary.
                if (!PersonSid(account.Key)) throw new InvalidDataException("Invalid account SID");
                // Control characters such as line breaks become spaces, so a name cannot add extra
                // lines to the file.
                string cleanName = new string(account.Value.Select(c => Char.IsControl(c) ? ' ' : c).ToArray());
                writer.WriteLine("[Account" + (index++).ToString(CultureInfo.InvariantCulture) + "]");
                writer.WriteLine("Sid=" + account.Key);
                writer.WriteLine("Name=" + cleanName);
            }
        }
    }
    /// <summary>
    /// Reads token information class 20 into a four-byte value; a nonzero value counts as elevated.
    /// </summary>
    private static bool IsElevated(WindowsIdentity identity)
    {
        int elevation, needed;
        if (!GetTokenInformation(identity.Token, 20, out elevation, 4, out needed))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return elevation != 0;
    }
    /// <summary>
    /// Requires an absolute drive path such as C:\x\TeltaBex FramePower Tool.exe. The file name
    /// must match exactly, ignoring case.
    /// </summary>
    internal static string CheckTarget(string target)
    {
        // UNC paths such as \\server\share fail the second-character test. The returned path is
        // normalised by GetFullPath.
        if (String.IsNullOrWhiteSpace(target) || target.Length < 4 || target[1] != ':' ||
            target[2] != '\\' ||
            !String.Equals(Path.GetFileName(target), FramePower, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Invalid FramePower target");
        return Path.GetFullPath(target);
    }
    private const string FramePower = "TeltaBex FramePower Tool.exe";
    /// <summary>
    /// Returns true only when the mode is "selected" and the current SID is in the semicolon list.
    /// "all" and "remove" return false, so Apply leaves both per-user links disabled.
    /// </summary>
    internal static bool IsSelected(string mode, string selected, string currentSid)
    {
        if (mode == "all" || mode == "remove") return false;
        if (mode != "selected") throw new InvalidDataException("Invalid shortcut mode");
        // Empty entries are dropped, so "A;;B" yields two SIDs, and all of them must pass
        // PersonSid or the whole setting is rejected.
        string[] sids = selected.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        if (!sids.All(PersonSid)) throw new InvalidDataException("Invalid selected SID");
        return sids.Contains(currentSid, StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// The value must be an integer 0 or 1; a missing value or any other number throws, so Apply
    /// stops before touching any link.
    /// </summary>
    private static bool Enabled(RegistryKey key, string name)
    {
        object value = key.GetValue(name);
        if (!(value is int) || ((int)value != 0 && (int)value != 1))
            throw new InvalidDataException("Invalid shortcut setting " + name);
        return (int)value == 1;
    }
    private static void Release(object com)
    {
        if (com != null && Marshal.IsComObject(com)) Marshal.FinalReleaseComObject(com);
    }
    private static bool EarlierVersionHere(string prior, string target)
    {
        if (String.IsNullOrEmpty(prior) ||
            !String.Equals(Path.GetFileName(prior), FramePower, StringComparison.OrdinalIgnoreCase))
            return false;
        string oldFolder = Path.GetDirectoryName(prior);
        string newFolder = Path.GetDirectoryName(target);
        if (String.IsNullOrEmpty(oldFolder) || String.IsNullOrEmpty(newFolder)) return false;
        string oldParent = Path.GetDirectoryName(oldFolder);
        string newParent = Path.GetDirectoryName(newFolder);
        Version oldVersion, newVersion;
        return String.Equals(Path.GetFileName(newParent), "versions", StringComparison.OrdinalIgnoreCase) &&
               String.Equals(oldParent, newParent, StringComparison.OrdinalIgnoreCase) &&
               Version.TryParse(Path.GetFileName(oldFolder), out oldVersion) &&
               Version.TryParse(Path.GetFileName(newFolder), out newVersion) &&
               oldVersion.Major == 0 && oldVersion.Minor == 9 && oldVersion.Revision == -1 &&
               oldVersion.Build >= 160 && oldVersion.Build <= 179 && oldVersion < newVersion;
    }
    /// <summary>
    /// Deletes the link at path only if it carries Description and points either at target or at an
    /// earlier version. When prepareReplacement is given, a link already aimed at target is kept
    /// and false is returned. prepareReplacement runs before the delete mark, so if it throws, the
    /// old link stays. Returns true only when the file was marked for deletion, which happens once
    /// the handle closes.
    /// </summary>
    private static bool RemoveOwnedLink(string path, string target, Action prepareReplacement)
    {
        // Opens the link itself rather than following a reparse point, with read and delete
        // access. Others may only read, so the content checked below cannot change before
        // deletion.
        using (SafeFileHandle handle = CreateFile(
            path,
            0x80000000u | 0x00010000u,
            0x00000001u,
            IntPtr.Zero,
            3,
            0x00200000,
            IntPtr.Zero))
        {
            if (handle.IsInvalid)
            {
                int error = Marshal.GetLastWin32Error();
                // A missing file or folder means there is nothing to remove.
                if (error == 2 || error == 3) return false;
                throw new Win32Exception(error);
            }
            FileTag tag;
            if (!GetFileInformationByHandleEx(handle, 9, out tag, Marshal.SizeOf(typeof(FileTag))))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            if ((tag.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                return false;
            using (FileStream input = new FileStream(handle, FileAccess.Read))
            {
                // Empty files and files over 1 MiB are not parsed.
                if (input.Length == 0 || input.Length > 1024 * 1024) return false;
                // WScript.Shell reads shortcuts by path, so the bytes already read through the
                // locked handle are copied to a temporary file and inspected there.
                string temporary = Path.Combine(Path.GetTempPath(), "teltabex-link-" + Guid.NewGuid().ToString("N") + ".lnk");
                using (FileStream copy = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    try { input.CopyTo(copy); }
                    catch { copy.Dispose(); File.Delete(temporary); throw; }
                }
                object shell = null;
                object shortcut = null;
                try
                {
                    shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
                    dynamic dynamicShell = shell;
                    try
                    {
                        shortcut = dynamicShell.CreateShortcut(temporary);
                        dynamic dynamicShortcut = shortcut;
                        string comment = dynamicShortcut.Description;
                        string oldTarget = dynamicShortcut.TargetPath;
                        // Any COM failure while reading the shortcut returns false, and the
                        // finally block still releases the objects and deletes the copy.
                        if (comment != Description) return false;
                        bool samePath = String.Equals(oldTarget, target, StringComparison.OrdinalIgnoreCase);
                        if (samePath && prepareReplacement != null ||
                            !samePath && !EarlierVersionHere(oldTarget, target)) return false;
                    }
                    catch (COMException) { return false; }
                    if (prepareReplacement != null) prepareReplacement();
                    byte delete = 1;
                    if (!SetFileInformationByHandle(handle, 4, ref delete, 1))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    return true;
                }
                finally { Release(shortcut); Release(shell); File.Delete(temporary); }
            }
        }
    }
    /// <summary>
    /// Builds a shortcut to target at the temporary path, with the working directory set to the
    /// target's folder, icon index 0 and the Description marker. It throws if the target executable
    /// is missing.
    /// </summary>
    private static void WriteLink(string temporary, string target)
    {
        object shell = null;
        object shortcut = null;
        try
        {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            dynamic dynamicShell = shell;
            if (!File.Exists(target)) throw new FileNotFoundException("FramePower target is unavailable", target);
            shortcut = dynamicShell.CreateShortcut(temporary);
            dynamic dynamicShortcut = shortcut;
            dynamicShortcut.TargetPath = target;
            dynamicShortcut.WorkingDirectory = Path.GetDirectoryName(target);
            dynamicShortcut.Description = Description;
            dynamicShortcut.IconLocation = target + ",0";
            dynamicShortcut.Save();
        }
        finally { Release(shortcut); Release(shell); }
    }
    /// <summary>
    /// Creates or removes ProgramName.lnk in folder. An existing link is replaced only through
    /// RemoveOwnedLink, and a foreign or already current link is left as it is.
    /// </summary>
    internal static void AdjustLink(string folder, string target, bool create)
    {
        if (String.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            throw new DirectoryNotFoundException("Personal shortcut folder is unavailable");
        string path = Path.Combine(folder, ProgramName + ".lnk");
        if (!create)
        {
            if (File.Exists(path)) RemoveOwnedLink(path, target, null);
            return;
        }
        // The temporary name is in the same folder, so the later File.Move is a rename within that
        // folder.
        string temporary = Path.Combine(folder, ".teltabex-" +
            Guid.NewGuid().ToString("N") + ".lnk");
        try
        {
            if (File.Exists(path))
            {
                if (!RemoveOwnedLink(path, target, () => WriteLink(temporary, target))) return;
            }
            else WriteLink(temporary, target);
            // If the move fails because another process created the link in the meantime, that
            // link is kept. The finally block deletes any leftover temporary file, including one
            // written for a link that was not replaced.
            try { File.Move(temporary, path); }
            catch (IOException) { if (!File.Exists(path)) throw; }
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    internal static string PinnedTaskbarFolder()
    {
        string data = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return String.IsNullOrEmpty(data) ? null :
            Path.Combine(data, @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar");
    }
    /// <summary>
    /// Only the left side is trimmed of spaces and quotes, since it comes from shortcut fields;
    /// both sides lose trailing backslashes and are compared ignoring case.
    /// </summary>
    private static bool SamePath(string left, string right)
    {
        if (String.IsNullOrWhiteSpace(left) || String.IsNullOrWhiteSpace(right)) return false;
        string a = left.Trim().Trim('"').TrimEnd('\\');
        string b = right.TrimEnd('\\');
        return String.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Returns how many pinned links were moved to target. Errors on one link are ignored, so one
    /// bad link does not stop the rest.
    /// </summary>
    internal static int RetargetPins(string folder, string target)
    {
        if (String.IsNullOrEmpty(folder) || !Directory.Exists(folder) || !File.Exists(target)) return 0;
        // A folder that is itself a reparse point is not scanned.
        if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) return 0;
        int changed = 0;
        foreach (string path in Directory.GetFiles(folder, "*.lnk", SearchOption.TopDirectoryOnly))
        {
            try { if (RetargetPin(path, target)) changed++; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (COMException) { }
            catch (ArgumentException) { }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
        }
        return changed;
    }
    /// <summary>
    /// Retargets one pin only when its target is an earlier version per EarlierVersionHere. It then
    /// reopens the saved link and returns true only if the stored target matches.
    /// </summary>
    private static bool RetargetPin(string path, string target)
    {
        FileInfo info = new FileInfo(path);
        if ((info.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 ||
            info.Length == 0 || info.Length > 1024 * 1024) return false;
        object shell = null;
        object shortcut = null;
        try
        {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            dynamic dynamicShell = shell;
            shortcut = dynamicShell.CreateShortcut(path);
            dynamic dynamicShortcut = shortcut;
            string oldTarget = dynamicShortcut.TargetPath;
            if (!EarlierVersionHere(oldTarget, target)) return false;
            string oldFolder = dynamicShortcut.WorkingDirectory;
            string icon = dynamicShortcut.IconLocation;
            dynamicShortcut.TargetPath = target;
            // The working directory is moved only when it was blank or equal to the old
            // executable's folder, so a custom directory is kept.
            if (String.IsNullOrWhiteSpace(oldFolder) ||
                SamePath(oldFolder, Path.GetDirectoryName(oldTarget)))
                dynamicShortcut.WorkingDirectory = Path.GetDirectoryName(target);
            // An icon such as old.exe,0 whose path part is the old target becomes target plus
            // ",0"; other icons stay unchanged.
            int comma = String.IsNullOrEmpty(icon) ? -1 : icon.LastIndexOf(',');
            if (comma >= 0 && SamePath(icon.Substring(0, comma), oldTarget))
                dynamicShortcut.IconLocation = target + icon.Substring(comma);
            dynamicShortcut.Save();
            // The first shortcut object is released before reopening, so the check reads what was
            // saved to disk.
            Release(shortcut);
            shortcut = dynamicShell.CreateShortcut(path);
            dynamic verifiedShortcut = shortcut;
            string updated = verifiedShortcut.TargetPath;
            if (!String.Equals(updated, target, StringComparison.OrdinalIgnoreCase)) return false;
        }
        finally { Release(shortcut); Release(shell); }
        // Tells the shell that the pinned item at path changed, after the new target has been
        // confirmed.
        SHChangeNotify(0x00002000, 0x0005, path, IntPtr.Zero);
        return true;
    }
    /// <summary>
    /// Returns 5 for an elevated or non-person token, otherwise 0. With a cleanup target, all flags
    /// stay false, so owned links in both folders are removed and pins are left alone.
    /// </summary>
    private static int Apply(string cleanup)
    {
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
        {
            if (IsElevated(identity) || !PersonSid(identity.User.Value)) return 5;
            bool desktop = false, start = false, protectPins = false;
            string target;
            if (cleanup != null)
            {
                target = CheckTarget(cleanup);
            }
            else
            {
                using (RegistryKey view = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = view.OpenSubKey(PolicyPath))
                {
                    // No policy key means there is nothing to do.
                    if (key == null) return 0;
                    target = CheckTarget(key.GetValue("Target") as string);
                    string mode = key.GetValue("Mode") as string;
                    if (IsSelected(mode, key.GetValue("SelectedSids", "") as string, identity.User.Value))
                    {
                        desktop = Enabled(key, "Desktop");
                        start = Enabled(key, "StartMenu");
                    }
                    // Pins are retargeted in every valid mode except "remove".
                    protectPins = mode != "remove";
                }
            }
            // Pins are handled before the links so they follow the new target even if a link step
            // then throws.
            if (protectPins) RetargetPins(PinnedTaskbarFolder(), target);
            AdjustLink(Environment.GetFolderPath(Environment.SpecialFolder.Programs), target, start);
            AdjustLink(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), target, desktop);
            return 0;
        }
    }
    /// <summary>
    /// The main thread is single-threaded apartment, where the WScript.Shell COM objects are
    /// created.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // The public-shortcut modes are handed to FramePowerPublicShortcuts.Run with all four
            // arguments.
            if (args.Length == 4 &&
                (args[0] == "--public-update" || args[0] == "--public-remove"))
                return FramePowerPublicShortcuts.Run(args);
            if (args.Length == 2 && args[0] == "--list")
            {
                WriteAccounts(args[1], EnumerateAccounts());
                return 0;
            }
            if (args.Length == 1 && args[0] == "--apply") return Apply(null);
            if (args.Length == 2 && args[0] == "--cleanup") return Apply(args[1]);
            // Unrecognised arguments return 2. Any exception prints its message to standard error
            // and returns 1.
            return 2;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }
}
