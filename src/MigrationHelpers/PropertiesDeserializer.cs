using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization;
using System.Xml;

namespace RalriVel.MigrationHelpers;

/// <summary>
/// Reads the properties store that the old Xamarin.Forms app saved in the app's isolated storage.
/// </summary>
public class PropertiesDeserializer
{
    const string PropertyStoreFile = "PropertyStore.forms";

    /// <summary>
    /// Returns null when there is no store, it is empty or it cannot be read.
    /// </summary>
    public Task<IDictionary<string, object>> DeserializePropertiesAsync()
    {
        return Task.Run(() =>
        {
            using var store = IsolatedStorageFile.GetUserStoreForApplication();
            if (!store.FileExists(PropertyStoreFile))
                return null;

            using var stream = store.OpenFile(PropertyStoreFile, FileMode.Open, FileAccess.Read);
            if (stream.Length == 0)
                return null;

            using var reader = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max);
            try
            {
                var dcs = new DataContractSerializer(typeof(Dictionary<string, object>));
                return (IDictionary<string, object>)dcs.ReadObject(reader);
            }
            catch (Exception e)
            {
                Debug.WriteLine("Could not deserialize properties: " + e.Message);
                return null;
            }
        });
    }
}
