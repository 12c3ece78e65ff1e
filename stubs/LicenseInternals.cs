// Stand-in for the licence internals that SignedSettings rests on (key provider, XML key
// reading and writing, record population, key encoding). They are not part of this source and
// are not rebuilt: every call throws, naming what it hides.

using System.Security.Cryptography;
using System.Xml;

internal static class LicenseUtilities
{
    public static RSACryptoServiceProvider ttz() => throw new NotSupportedException("Hidden licence key provider is not available.");

    public static void tts(RSACryptoServiceProvider keyProvider, XmlReader reader, string elementName) =>
        throw new NotSupportedException("Hidden licence key reading is not available.");

    public static byte[] ttp(XmlReader reader, string elementName) => throw new NotSupportedException("Hidden licence data reading is not available.");

    public static void ttr(RSACryptoServiceProvider keyProvider, XmlWriter writer, string elementName, bool withDecryptedData) =>
        throw new NotSupportedException("Hidden licence key writing is not available.");
}

internal static class LicenseKeyProvider
{
    public static void PopulateRecord(SignedSettings settings) => throw new NotSupportedException("Hidden licence record population is not available.");
}

/// <summary>Hidden licence key encodings; none is known here.</summary>
internal enum KeyEncoding
{
}
