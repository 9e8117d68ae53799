/*
 * Saves and loads the whole Collection as gzip-compressed XML in Collection.bee beside the
 * assembly, using one XmlSerializer for both directions.
 */
using System.Xml.Serialization;
using System.IO;

using Drameza.Classes;

namespace Drameza.Helpers
{
    public static class Storage
    {

        private static string path = Path.GetDirectoryName(typeof(Storage).Assembly.Location);
        static XmlSerializer ser = new XmlSerializer(typeof(Collection));

        public static void SerializeCollection(Collection collection)
        {
            FileSystem.DirectoryCreate(Storage.path);
            // FileMode.Create truncates an existing file, and disposing the GZipStream also closes
            // fs.
            FileStream fs = new FileStream(Path.Combine(Storage.path, "Collection.bee"), FileMode.Create);
            using (var zip = new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionMode.Compress))
            {
                Storage.ser.Serialize(zip, collection);
            }
        }

        public static Collection DeserializeCollection()
        {
            // FileMode.Open throws FileNotFoundException when nothing has been saved yet;
            // disposing the GZipStream also closes fs, including when returning from inside the
            // using.
            FileStream fs = new FileStream(Path.Combine(Storage.path, "Collection.bee"), FileMode.Open, FileAccess.Read);
            using (System.IO.Stream decompress = new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionMode.Decompress))
            {
                return (Collection)Storage.ser.Deserialize(decompress);
            }
        }

    }
}
