/*
 * Checks the static helpers of FramePowerUserShortcuts directly and its private Main by
 * reflection: SID validation, choosing the current user from a mode and a SID list, writing the
 * account list as a UTF-16 INI file, refusing bad shortcut targets, and exit code 2 for unknown
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

public class FramePowerUserShortcutsTests
{
    /// <summary>
    /// A lowercase prefix is accepted, RID 500 passes while 502 to 504 fail, and a leading zero in
    /// a subauthority fails; an S-1-12-1 SID needs four numbers after that prefix, and S-1-5-18 and
    /// free text fail.
    /// </summary>
    [Theory]
    [InlineData("S-1-5-21-1004336348-1177238915-682003330-1001", true)]
    [InlineData("s-1-5-21-1004336348-1177238915-682003330-1001", true)]
    [InlineData("S-1-5-21-1004336348-1177238915-682003330-500", true)]
    [InlineData("S-1-5-21-1004336348-1177238915-682003330-502", false)]
    [InlineData("S-1-5-21-1004336348-1177238915-682003330-503", false)]
    [InlineData("S-1-5-21-1004336348-1177238915-682003330-504", false)]
    [InlineData("S-1-5-21-01004336348-1177238915-682003330-1001", false)]
    [InlineData("S-1-12-1-1111111111-2222222222-3333333333-4444444", true)]
    [InlineData("S-1-12-1-1111111111-2222222222-3333333333", false)]
    [InlineData("S-1-5-18", false)]
    [InlineData("not a sid", false)]
    public void PersonSid_AcceptsOnlyCanonicalPersonAccounts(string text, bool expected)
    {
        Assert.Equal(expected, FramePowerUserShortcuts.PersonSid(text));
    }

    [Fact]
    public void IsSelected_FollowsTheModeAndRejectsTheWholeListOnOneBadSid()
    {
        const string me = "S-1-5-21-1-2-3-1001", other = "S-1-5-21-1-2-3-1002";
        // "all" with another user's SID and "remove" with this user's own SID both give false.
        Assert.False(FramePowerUserShortcuts.IsSelected("all", other, me));
        Assert.False(FramePowerUserShortcuts.IsSelected("remove", me, me));
        // The list splits on semicolons, skips the empty entry between the two, and matches SIDs
        // without regard to case.
        Assert.True(FramePowerUserShortcuts.IsSelected("selected", other + ";;" + me.ToLowerInvariant(), me));
        Assert.False(FramePowerUserShortcuts.IsSelected("selected", other, me));
        // One malformed entry throws for the whole list, and the mode is case-sensitive, so
        // "Selected" throws too.
        Assert.Throws<InvalidDataException>(() => FramePowerUserShortcuts.IsSelected("selected", me + ";S-1-5-18", me));
        Assert.Throws<InvalidDataException>(() => FramePowerUserShortcuts.IsSelected("Selected", me, me));
    }

    [Fact]
    public void WriteAccounts_WritesSortedSectionsAndNeverOverwrites()
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ini");
        try
        {
            // The keys are given out of order and come out sorted by SID; the CR and LF in a name
            // each become a space, so a name cannot start a new Sid= line.
            FramePowerUserShortcuts.WriteAccounts(file, new Dictionary<string, string>
            {
                {"S-1-5-21-1-2-3-1003", "PC\\zoe"},
                {"S-1-5-21-1-2-3-1002", "PC\\Ana\r\nSid=S-1-5-18"},
                {"S-1-5-21-1-2-3-1001", "PC\\ana\r\nSid=S-1-5-18"}
            });
            Assert.Equal(
                "[Accounts]\r\nCount=3\r\n" +
                "[Account0]\r\nSid=S-1-5-21-1-2-3-1001\r\nName=PC\\ana  Sid=S-1-5-18\r\n" +
                "[Account1]\r\nSid=S-1-5-21-1-2-3-1002\r\nName=PC\\Ana  Sid=S-1-5-18\r\n" +
                "[Account2]\r\nSid=S-1-5-21-1-2-3-1003\r\nName=PC\\zoe\r\n",
                File.ReadAllText(file, Encoding.Unicode).Replace(Environment.NewLine, "\r\n"));
            var before = File.ReadAllBytes(file);
            // A second write to an existing file throws IOException and leaves its bytes
            // unchanged.
            Assert.Throws<IOException>(() => FramePowerUserShortcuts.WriteAccounts(file, new Dictionary<string, string>()));
            Assert.Equal(before, File.ReadAllBytes(file));
        }
        finally { File.Delete(file); }
        try
        {
            // A non-person SID among the accounts throws InvalidDataException, and the finally
            // block removes the file if one was created.
            Assert.Throws<InvalidDataException>(() => FramePowerUserShortcuts.WriteAccounts(file,
                new Dictionary<string, string> { { "S-1-5-18", "SYSTEM" } }));
        }
        finally { File.Delete(file); }
    }

    [Theory]
    [InlineData("relative\\TeltaBex FramePower Tool.exe")]
    [InlineData("C:\\versions\\0.9.200\\Other.exe")]
    [InlineData("")]
    public void CheckTarget_RefusesAnythingButADrivePathToTheTool(string target)
    {
        // A relative path, a different file name and an empty string all throw
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => FramePowerUserShortcuts.CheckTarget(target));
    }

    [Theory]
    [InlineData("--list")]
    [InlineData("--public-update documents C:\\a C:\\b")]
    public void Main_ReturnsTwoOnArgumentsItDoesNotKnow(string line)
    {
        var main = typeof(FramePowerUserShortcuts).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        // The line is split on spaces to form the args array.
        Assert.Equal(2, main.Invoke(null, new object[] { line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) }));
    }
}
