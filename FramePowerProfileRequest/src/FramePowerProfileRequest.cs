/*
 * Validates, publishes or withdraws a JSON request file that asks to move the interactive user's
 * profile folder, and reports that user's identity. Every entry point first resolves the SID of
 * the user logged on to the current Windows session and compares it with the SID the caller
 * passed. An existing request file is treated as owned only when its SHA-256 matches the caller's
 * expected hash and its JSON names that same SID. Main maps outcomes to exit codes: 0 for success,
 * 1 for an exception or I/O failure, 2 for unrecognized arguments and 3 for a refused cancel.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

internal static class FramePowerProfileRequest {
  [DllImport("wtsapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
  static extern bool WTSQuerySessionInformationW(
    IntPtr server, int session, int kind, out IntPtr text, out int bytes);

  [DllImport("wtsapi32.dll")] static extern void WTSFreeMemory(IntPtr memory);

  [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
  static extern SafeFileHandle CreateFile(string name, uint access, uint share,
    IntPtr sa, uint disposition, uint flags, IntPtr template);

  [DllImport("kernel32.dll", SetLastError=true)]
  static extern bool SetFileInformationByHandle(SafeFileHandle handle,
    int kind, ref byte data, int length);

  /// <summary>
  /// Kind is a WTS_INFO_CLASS value (5 is the user name, 7 the domain). The buffer is freed even
  /// when marshalling fails.
  /// </summary>
  static string SessionText(int id, int kind) {
    IntPtr text; int bytes;
    if (!WTSQuerySessionInformationW(IntPtr.Zero, id, kind, out text, out bytes))
      throw new InvalidOperationException("Interactive Windows session unavailable");
    try { return Marshal.PtrToStringUni(text) ?? ""; }
    finally { WTSFreeMemory(text); }
  }

  internal static SecurityIdentifier SessionSid(out string account) {
    int id = System.Diagnostics.Process.GetCurrentProcess().SessionId;
    string user = SessionText(id, 5), domain = SessionText(id, 7);
    // Session 0 is rejected because it has no interactive user.
    if (id == 0 || String.IsNullOrWhiteSpace(user))
      throw new InvalidOperationException("No interactive user");
    NTAccount value = String.IsNullOrEmpty(domain)
      ? new NTAccount(user) : new NTAccount(domain, user);
    account = value.Value;
    SecurityIdentifier sid = (SecurityIdentifier)value.Translate(
      typeof(SecurityIdentifier));
    // Besides ordinary account SIDs, only SIDs with the S-1-12-1- prefix are accepted.
    if (!sid.IsAccountSid() && !sid.Value.StartsWith("S-1-12-1-", StringComparison.Ordinal))
      throw new InvalidOperationException("Expected a Windows user account");
    return sid;
  }

  static string HashFile(string path) {
    using (SHA256 sha = SHA256.Create())
    using (FileStream input = File.OpenRead(path))
      return BitConverter.ToString(sha.ComputeHash(input)).
        Replace("-", "").ToLowerInvariant();
  }

  /// <summary>
  /// Checks the 64 KiB cap and the hash before parsing, so oversized or altered content is never
  /// deserialized.
  /// </summary>
  static bool Owned(byte[] bytes, string expected, string sid) {
    if (bytes.Length > 65536) return false;
    using (SHA256 sha = SHA256.Create()) {
      if (BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").
        ToLowerInvariant() != expected) return false;
    }
    var serializer = new JavaScriptSerializer();
    // Strict UTF-8 decoding throws on invalid bytes rather than substituting characters.
    var text = new UTF8Encoding(false, true).GetString(bytes);
    var json = serializer.Deserialize<Dictionary<string, object>>(text.TrimStart('\uFEFF'));
    object schema, requestedID, requestSID;
    Guid parsed;
    return json != null &&
      json.TryGetValue("schema", out schema) && Object.Equals(schema, 1) &&
      json.TryGetValue("request_id", out requestedID) &&
      Guid.TryParse(requestedID as string, out parsed) &&
      json.TryGetValue("user_sid", out requestSID) && Object.Equals(requestSID, sid);
  }

  static int Cancel(string runtime, string sid, string expected) {
    string account;
    // Returns 3 when the session user no longer matches or the hash is not 64 characters.
    if (SessionSid(out account).Value != sid || expected.Length != 64) return 3;
    string path = Path.Combine(runtime, "teltabex-profile-transfer.json");
    if (!File.Exists(path) ||
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return 3;
    // Requests read plus delete access, shares only reading, opens an existing file and opens a
    // reparse point itself rather than its target.
    using (SafeFileHandle handle = CreateFile(path, 0x80000000u | 0x00010000u,
        1u, IntPtr.Zero, 3u, 0x00200000u, IntPtr.Zero)) {
      if (handle.IsInvalid) return 1;
      using (FileStream input = new FileStream(handle, FileAccess.Read))
      using (var bytes = new MemoryStream()) {
        if (input.Length > 65536L) return 3;
        input.CopyTo(bytes);
        // The bytes are hashed and checked through the same handle that deletes, so the file
        // verified is the file removed.
        if (!Owned(bytes.ToArray(), expected, sid)) return 3;
        byte delete = 1;
        // Class 4 sets the delete disposition, so the file goes away when the handle closes.
        return SetFileInformationByHandle(handle, 4, ref delete, 1) ? 0 : 1;
      }
    }
  }

  internal static void Publish(string runtime, string directory,
      string scope, string sid, string expected) {
    string account;
    if (SessionSid(out account).Value != sid ||
        (scope != "user" && scope != "machine"))
      throw new InvalidOperationException("Interactive account or scope changed");
    string full = Path.GetFullPath(directory);
    // The folder must already be in full form and must not be a drive root: "C:\" trims to "C:",
    // the same length as its root, and is rejected.
    if (!String.Equals(full, directory, StringComparison.OrdinalIgnoreCase) ||
        full.TrimEnd('\\').Length <=
        Path.GetPathRoot(full).TrimEnd('\\').Length)
      throw new InvalidDataException("Expected an absolute profile folder");
    string path = Path.Combine(runtime, "teltabex-profile-transfer.json");
    string id = Guid.NewGuid().ToString("D");
    string temp = Path.Combine(runtime, ".teltabex-profile-" + id + ".tmp");
    string old = Path.Combine(runtime, ".teltabex-profile-" + id + ".previous");
    var serializer = new JavaScriptSerializer();
    var encoding = new UTF8Encoding(false);
    var request = new Dictionary<string, object>();
    request.Add("schema", 1);
    request.Add("request_id", id);
    request.Add("directory", full);
    request.Add("scope", scope);
    request.Add("user_sid", sid);
    byte[] bytes = encoding.GetBytes(serializer.Serialize(request));
    // The expected value "-" means no request file should exist; otherwise the existing file must
    // be owned.
    if (File.Exists(path) &&
        ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 ||
        expected == "-" || new FileInfo(path).Length > 65536L ||
        !Owned(File.ReadAllBytes(path), expected, sid)))
      throw new IOException("An unrecognized file already occupies the profile request path");
    bool ownedTemp = false;
    try {
      // CreateNew with a fresh GUID name refuses to touch an existing file. The flush writes the
      // data to disk before the temp file is moved into place.
      using (var output = new FileStream(
          temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
        ownedTemp = true; output.Write(bytes, 0, bytes.Length); output.Flush(true);
      }
      // File.Move does not overwrite, so a request that appears in the meantime makes this throw.
      if (!File.Exists(path)) { File.Move(temp, path); return; }
      if (expected == "-") throw new IOException("Concurrent profile request");
      File.Replace(temp, path, old, true);
      // The displaced file is hashed after the swap; a mismatch means someone else changed it, so
      // it is put back.
      if (HashFile(old) != expected) {
        File.Replace(old, path, null, true);
        throw new IOException("Concurrent change to profile request");
      }
      File.Delete(old);
    } finally {
      // Deletes only a temp file this call created.
      if (ownedTemp && File.Exists(temp)) File.Delete(temp);
    }
  }

  static int Main(string[] args) {
    try {
      if (args.Length == 2 && args[0] == "--identity") {
        string account;
        string sid = SessionSid(out account).Value;
        // CreateNew prevents overwriting an existing output file. The INI-style text is written in
        // UTF-16.
        using (var file = new FileStream(
            args[1], FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(file, Encoding.Unicode)) {
          writer.WriteLine("[User]");
          writer.WriteLine("Sid=" + sid);
          writer.WriteLine("Name=" + account);
        }
        return 0;
      }
      if (args.Length == 6 && args[0] == "--publish") {
        Publish(args[1], args[2], args[3], args[4], args[5]);
        return 0;
      }
      if (args.Length == 4 && args[0] == "--cancel-owned")
        return Cancel(args[1], args[2], args[3]);
      return 2;
    } catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }
  }
}
