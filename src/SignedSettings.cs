/*
 * Holds a set of named settings with an RSA key provider and two cached byte arrays, a secret key
 * and a hash, and converts them to and from XML. The secret key and hash are filled lazily: their
 * getters call LicenseKeyProvider.PopulateRecord(this) whenever the field is null. The Description
 * and Timeout setters clear both caches so the next read rebuilds them. ReadXmlContent assigns
 * fields directly, while WriteXmlContent reads through the properties, so writing can trigger that
 * rebuild.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

internal class SignedSettings
{
    private string title;
    private string description;
    private int timeout;
    private bool enabled;
    private KeyEncoding mode;
    private bool active;
    private RSACryptoServiceProvider keyProvider;
    private byte[] secretKey;
    private byte[] hash;

    public SignedSettings()
    {
        // Timeout starts at the same value the setter uses as its lower bound, so a new instance
        // holds an accepted value.
        timeout = ConstantResolver.vup(7);
        active = ConstantResolver.vup(2) != 0;
        keyProvider = LicenseUtilities.ttz();
    }

    public string Title
    {
        get => title;
        set => title = value;
    }

    public string Description
    {
        get => description;
        // An equal value returns early and keeps the key provider and caches. Any other value
        // replaces the key provider and drops both caches, so PopulateRecord recomputes them on
        // their next read.
        set
        {
            if (value == description)
            {
                return;
            }
            description = value;
            keyProvider = LicenseUtilities.ttz();
            secretKey = null;
            hash = null;
        }
    }

    public int Timeout
    {
        get => timeout;
        set
        {
            // Both bounds are inclusive. The range check runs before the equality check, so an
            // out-of-range value throws even if nothing would change.
            if (value < ConstantResolver.vup(7) || value > ConstantResolver.vup(8))
            {
                throw new ArgumentOutOfRangeException(StringResolver.vuj(25305), StringResolver.vuj(25314));
            }

            if (value == timeout)
            {
                return;
            }
            hash = null;
            secretKey = null;
            timeout = value;
        }
    }

    public KeyEncoding Mode
    {
        get => mode;
        set => mode = value;
    }

    public bool Enabled
    {
        get => enabled;
        set => enabled = value;
    }

    public bool Active
    {
        get => active;
        set => active = value;
    }

    /// <summary>
    /// Picks one of two constants depending on Active.
    /// </summary>
    public int Rank => !Active ? ConstantResolver.vup(9) : ConstantResolver.vup(10);

    internal RSACryptoServiceProvider KeyProvider => keyProvider;

    internal byte[] SecretKey
    {
        get
        {
            // A null field means the record has not been computed, or was invalidated by a setter.
            // PopulateRecord is expected to assign it through the setter below.
            if (secretKey is null)
            {
                LicenseKeyProvider.PopulateRecord(this);
            }
            return secretKey;
        }
        set => secretKey = value;
    }

    internal byte[] Hash
    {
        get
        {
            if (hash is null)
            {
                LicenseKeyProvider.PopulateRecord(this);
            }
            return hash;
        }
        set => hash = value;
    }

    public virtual void LoadXml(string xml)
    {
        // The string is parsed as a fragment of the node type given by the constant. DTDs are
        // rejected and no resolver is set, so no external entities or documents are loaded.
        XmlTextReader reader = new XmlTextReader(xml, (XmlNodeType)ConstantResolver.vup(2), null)
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };
        ReadXmlContent(reader);
        reader.Close();
    }

    public virtual string GetXml(bool withDecryptedData)
    {
        StringWriter stringWriter = new StringWriter();
        // The writer is closed before the StringWriter is read, so all buffered output is present
        // in the result.
        XmlTextWriter writer = new XmlTextWriter(stringWriter);
        WriteXmlContent(writer, withDecryptedData);
        writer.Close();
        string result = stringWriter.ToString();
        stringWriter.Close();
        return result;
    }

    public virtual void ReadXmlContent(XmlReader reader)
    {
        // Expects one wrapping element whose children may come in any order. A missing child
        // leaves that field unchanged, and an unknown child stops parsing with an
        // InvalidOperationException naming it.
        reader.ReadStartElement();

        while (reader.IsStartElement())
        {
            string name = reader.Name;
            if (name == StringResolver.vuj(25248))
            {
                title = reader.ReadElementString();
            }
            else if (name == StringResolver.vuj(25365))
            {
                description = reader.ReadElementString();
            }
            else if (name == StringResolver.vuj(25426))
            {
                LicenseUtilities.tts(keyProvider, reader, StringResolver.vuj(25426));
            }
            else if (name == StringResolver.vuj(25349))
            {
                secretKey = LicenseUtilities.ttp(reader, StringResolver.vuj(25349));
            }
            else if (name == StringResolver.vuj(25397))
            {
                hash = LicenseUtilities.ttp(reader, StringResolver.vuj(25397));
            }
            else if (name == StringResolver.vuj(25422))
            {
                // Parsed with the invariant culture and stored directly, so the Timeout range
                // check does not apply here.
                timeout = int.Parse(reader.ReadElementString(), CultureInfo.InvariantCulture);
            }
            else if (name == StringResolver.vuj(25562))
            {
                enabled = bool.Parse(reader.ReadElementString());
            }
            else if (name == StringResolver.vuj(25550))
            {
                // Enum.Parse is case-sensitive and also accepts numeric strings, including ones
                // that match no named member.
                mode = (KeyEncoding)Enum.Parse(typeof(KeyEncoding), reader.ReadElementString());
            }
            else if (name == StringResolver.vuj(25585))
            {
                active = bool.Parse(reader.ReadElementString());
            }
            else
            {
                string message = StringResolver.vuj(25483);
                throw new InvalidOperationException(string.Format(message, reader.Name));
            }
        }

        reader.ReadEndElement();
    }

    public virtual void WriteXmlContent(XmlWriter writer, bool withDecryptedData)
    {
        writer.WriteStartElement(StringResolver.vuj(27700));
        writer.WriteElementString(StringResolver.vuj(27859), Title);
        // The description is written only when the caller asks for decrypted data; the flag is
        // also passed to ttr for the key.
        if (withDecryptedData)
        {
            writer.WriteElementString(StringResolver.vuj(27855), Description);
        }
        LicenseUtilities.ttr(KeyProvider, writer, StringResolver.vuj(27903), withDecryptedData);
        writer.WriteElementString(StringResolver.vuj(27819), Timeout.ToString(CultureInfo.InvariantCulture));
        // Reading SecretKey and Hash here runs PopulateRecord if either cache is null, so the
        // output always carries computed values.
        writer.WriteElementString(StringResolver.vuj(27815), Convert.ToBase64String(SecretKey));
        writer.WriteElementString(StringResolver.vuj(27991), Convert.ToBase64String(Hash));
        // These three are written only when they differ from their default: Enabled when true,
        // Mode when not default, Active when false. Omitted ones keep the reader's current values
        // when read back.
        if (Enabled)
        {
            writer.WriteElementString(StringResolver.vuj(28027), Enabled.ToString(CultureInfo.InvariantCulture));
        }
        if (Mode != default)
        {
            writer.WriteElementString(StringResolver.vuj(28015), Mode.ToString());
        }
        if (!Active)
        {
            writer.WriteElementString(StringResolver.vuj(27928), Active.ToString(CultureInfo.InvariantCulture));
        }
        writer.WriteEndElement();
    }
}
