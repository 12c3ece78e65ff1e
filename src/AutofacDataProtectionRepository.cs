using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Oblatix.ManicTime.Infrastructure.Paths;
using Oblatix.ManicTime.Shared.Database;

/// <summary>
/// Keeps the data-protection key elements in the data folder, each encrypted with AesCipher.
/// </summary>
internal class AutofacDataProtectionRepository(DataFolder dataFolder) : IXmlRepository
{
    private readonly JsonStore<byte[]> _store = new(dataFolder, "data-protection-keys.json");

    public IReadOnlyCollection<XElement> GetAllElements() => _store.GetAll().Select(AesCipher.Decrypt).ToArray();

    public void StoreElement(XElement element, string friendlyName) => _store.Change(rows => rows.Add(AesCipher.Encrypt(element)));
}
