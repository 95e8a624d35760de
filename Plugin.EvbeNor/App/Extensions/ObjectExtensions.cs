/*
 * Serializes an object to a JSON string with Json.NET or to an XML string with XmlSerializer.
 * ToJson also builds the WebSocket payloads in the handler below.
 */
using Newtonsoft.Json;
using System.IO;
using System.Xml.Serialization;

namespace Plugin.EvbeNor.App.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Преобразует внутренние данные объекта в json-строку.
        /// </summary>
        public static string ToJson(this object source, Formatting formatting = Formatting.Indented)
        {
            // Null members are left out, and reference loops are skipped instead of throwing. A
            // null source is serialized as an empty anonymous object, giving "{}".
            var settings = new JsonSerializerSettings()
            {
                Formatting = formatting,
                NullValueHandling = NullValueHandling.Ignore,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                PreserveReferencesHandling = PreserveReferencesHandling.None,
                ObjectCreationHandling = ObjectCreationHandling.Replace
            };

            return JsonConvert.SerializeObject(source ?? new { }, settings);
        }

        /// <summary>
        /// Преобразует внутренние данные объекта в xml-строку.
        /// </summary>
        public static string ToXml<T>(this T source) where T : class
        {
            // The object is serialized by its static type T. StringWriter reports UTF-16, so the
            // XML declaration names utf-16.
            var xs = new XmlSerializer(typeof(T));
            using (var textWriter = new StringWriter())
            {
                xs.Serialize(textWriter, source);
                return textWriter.ToString();
            }
        }


    }
}
