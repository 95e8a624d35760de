/*
 * String helpers that deserialize JSON through Json.NET and XML through XmlSerializer.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Plugin.EvbeNor.App.Extensions
{
    public static class StringExtensions
    {
        public static T FromJson<T>(this string source) where T : class
        {
            return JsonConvert.DeserializeObject<T>(source);
        }

        public static T FromXml<T>(this string value)
        {
            using TextReader textReader = new StringReader(value);
            var xmlSerializer = new XmlSerializer(typeof(T));
            // With a null resolver, external resources referenced by the XML, such as DTDs or
            // entities, are not fetched.
            var xmlReaderSettings = new XmlReaderSettings{ XmlResolver = null};
            var xmlReader = XmlReader.Create(textReader, xmlReaderSettings);
            return (T) xmlSerializer.Deserialize(xmlReader);
        }
    }
}
