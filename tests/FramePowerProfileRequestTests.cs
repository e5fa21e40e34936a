/*
 * Calls the private static Owned and Main of FramePowerProfileRequest by reflection. Owned gets
 * the bytes, the lowercase hex SHA-256 expected for them and a fixed SID, and a
 * TargetInvocationException is unwrapped so that assertions see the method's own exception.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class FramePowerProfileRequestTests
{
    const string Sid = "S-1-5-21-1-2-3-1001";

    static bool Owned(byte[] bytes, string expected)
    {
        var owned = typeof(FramePowerProfileRequest).GetMethod("Owned", BindingFlags.NonPublic | BindingFlags.Static);
        try { return (bool)owned.Invoke(null, new object[] { bytes, expected, Sid }); }
        catch (TargetInvocationException error) { throw error.InnerException; }
    }

    static string Hash(byte[] bytes)
    {
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    static bool OwnedText(string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        return Owned(bytes, Hash(bytes));
    }

    [Fact]
    public void Owned_TakesOnlyThisUsersSchemaOneRequestWithTheExpectedHash()
    {
        const string request = "{\"schema\":1,\"request_id\":\"3f56c049-5c90-49d1-927c-eb372796fd51\",\"directory\":\"C:\\\\P\",\"scope\":\"user\",\"user_sid\":\"" + Sid + "\"}";
        Assert.True(OwnedText(request));
        // The byte-order mark is part of the hashed bytes here, so a leading BOM is accepted when
        // the hash covers it.
        Assert.True(OwnedText("\uFEFF" + request));
        var bytes = Encoding.UTF8.GetBytes(request);
        Assert.False(Owned(bytes, Hash(Encoding.UTF8.GetBytes(request + " "))));
        // Padding with spaces makes the payload exactly 65537 bytes, and it is refused even with a
        // matching hash.
        var large = Encoding.UTF8.GetBytes(request + new string(' ', 65537 - bytes.Length));
        Assert.False(Owned(large, Hash(large)));
        Assert.False(OwnedText(request.Replace("\"schema\":1", "\"schema\":\"1\"")));
        Assert.False(OwnedText(request.Replace("3f56c049-5c90-49d1-927c-eb372796fd51", "request-1")));
        Assert.False(OwnedText(request.Replace(Sid, "S-1-5-21-1-2-3-1002")));
        // A trailing 0xC3 starts a UTF-8 sequence that never ends, and decoding throws instead of
        // Owned returning false.
        var invalid = bytes.Concat(new byte[] { 0xC3 }).ToArray();
        Assert.Throws<DecoderFallbackException>(() => Owned(invalid, Hash(invalid)));
    }

    [Fact]
    public void Main_ReturnsTwoOnArgumentsItDoesNotKnow()
    {
        var main = typeof(FramePowerProfileRequest).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        // Invoke boxes the int result, and Assert.Equal compares it with 2.
        Assert.Equal(2, main.Invoke(null, new object[] { new[] { "--publish", "runtime", "C:\\P", "user", Sid } }));
    }
}
