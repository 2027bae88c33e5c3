/*
 * Writes an object of type T to an XML file with XmlSerializer and reads it back. Any failure is
 * logged through DmErrorLogger instead of thrown, so Serialize simply returns and Deserialize
 * returns default, which is null for reference types.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace ZallaNix.Utilities.Files
{
    public static class DmXmlHelper
    {
        public static void Serialize<T>(T obj, string filePath)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                // StreamWriter replaces an existing file's contents.
                using (TextWriter writer = new StreamWriter(filePath))
                {
                    serializer.Serialize(writer, obj);
                }
            }
            catch (Exception ex)
            {
                DmErrorLogger.LogError(ex, "Failed to serialize object.");
            }
        }

        public static T Deserialize<T>(string filePath)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                using (TextReader reader = new StreamReader(filePath))
                {
                    return (T)serializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                DmErrorLogger.LogError(ex, "Failed to deserialize object.");
                return default;
            }
        }
    }
}
