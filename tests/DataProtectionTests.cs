/*
 * Tests that data-protection keys survive a server restart on the same data folder without being
 * stored as plain XML, and that the AES cipher throws when it has no key.
 */
using System.Reflection;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;

namespace Server.Tests;

public class DataProtectionTests
{
    [Fact]
    public void ProtectedTextIsReadAfterARestartFromEncryptedKeys()
    {
        string protectedText;
        using (var first = new ServerFactory())
        {
            protectedText = first.Services.GetRequiredService<IDataProtectionProvider>().CreateProtector("test").Protect("secret text");
            // The second server uses the first one's folder, so it can unprotect the text only by
            // reading the keys the first server wrote.
            using var second = new ServerFactory(first.DataFolder);
            first.Dispose();

            Assert.Equal("secret text", second.Services.GetRequiredService<IDataProtectionProvider>().CreateProtector("test").Unprotect(protectedText));
            var stored = File.ReadAllText(Path.Combine(first.DataFolder, "data-protection-keys.json"));
            // Neither key XML nor a master key name appears in the stored file, so the key ring is
            // not kept in readable form.
            Assert.DoesNotContain("<key", stored);
            Assert.DoesNotContain("masterKey", stored);
        }
    }

    [Fact]
    public void AesCipherWithoutAKeyThrows()
    {
        // The key is a private static property, read and cleared by reflection. The finally block
        // restores it so that later tests still have a key.
        var key = typeof(AesCipher).GetProperty("EncryptionKey", BindingFlags.NonPublic | BindingFlags.Static)!;
        var previous = key.GetValue(null);
        key.SetValue(null, null);
        try
        {
            Assert.Throws<InvalidOperationException>(() => AesCipher.Encrypt(new XElement("key")));
            Assert.Throws<InvalidOperationException>(() => AesCipher.Decrypt([1, 2, 3]));
        }
        finally
        {
            key.SetValue(null, previous);
        }
    }
}
