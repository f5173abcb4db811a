namespace Telmetra.Data
{
    using System;
    using System.Linq;
    using System.Text;

    using System.IO;
    using System.Xml.Serialization;
    using System.Xml;
    using Newtonsoft.Json;

    /// <summary>
    /// JSON and XML serializers
    /// </summary>
    public static class Serializers
    {
        /// <summary>
        /// Used both as the serializer default namespace and as the unprefixed xmlns on the root,
        /// so writers and readers must agree on it.
        /// </summary>
        private const string NamespaceUri = "http://www.schemas.example";

        #region JSON Serializers
        /// <summary>
        /// Thin wrapper over Json.NET default settings; exceptions from serialization propagate to
        /// the caller.
        /// </summary>
        public static string SerializeJson(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
        #endregion JSON Serializers

        #region XML Serializers

        #region XML File Serializers

        /// <summary>
        /// XML File type serializer
        /// </summary>
        /// <typeparam name="T">Class type name</typeparam>
        /// <param name="item">Object (instance) of type <paramref name="T"/></param>
        /// <param name="xmlFile">XMl file name</param>
        public static void Serialize<T>(T item, string xmlFile) where T : class
        {
            XmlSerializer serializer = null;
            XmlWriter writer = null;
            try
            {
                // In order to put default namespace to the top on the xml element we use empty string
                // If we use a speciofic prefix it spreads the defulat namespace to the
                // bottom most element and default URI is bound to that prefix. Even NameTable.Add("")
                // didn't help because NameTable is internal and XmlSerializer never adds it.
                // All other defualt prefixes like "xsi" are assigned to the top most element and used down the line.
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Indent = true,
                    OmitXmlDeclaration = true
                };
                // The empty prefix makes NamespaceUri the default namespace declared once on the
                // root element.
                XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
                namespaces.Add("", NamespaceUri);

                serializer = new XmlSerializer(typeof(T), NamespaceUri);
                writer = XmlWriter.Create(xmlFile, settings);

                if (writer != null)
                {
                    serializer.Serialize(writer, item, namespaces);
                    writer.Close();
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                if (writer != null)
                {
                    // Closing twice is harmless; this second close covers the path where Serialize
                    // threw.
                    writer.Close();
                }
            }
        }

        /// <summary>
        /// XML stream serializer
        /// </summary>
        /// <typeparam name="T">Class type name</typeparam>
        /// <param name="item">Object (instance) of type <paramref name="T"/></param>
        /// <param name="xmlFile">XMl stream</param>
        public static void Serialize<T>(T item, Stream xmlFile) where T : class
        {
            XmlSerializer serializer = null;
            XmlWriter writer = null;

            try
            {
                // In order to put default namespace to the top on the xml element we use empty string
                // If we use a speciofic prefix it spreads the defulat namespace to the
                // bottom most element and default URI is bound to that prefix. Even NameTable.Add("")
                // didn't help because NameTable is internal and XmlSerializer never adds it.
                // All other defualt prefixes like "xsi" are assigned to the top most element and used down the line
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Indent = true,
                    OmitXmlDeclaration = true
                };
                XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
                namespaces.Add("", NamespaceUri);

                serializer = new XmlSerializer(typeof(T), NamespaceUri);
                writer = XmlWriter.Create(xmlFile, settings);

                if (writer != null)
                {
                    serializer.Serialize(writer, item, namespaces);
                    writer.Close();
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
            }
        }

        /// <summary>
        /// XML memory (string) serializer
        /// </summary>
        /// <typeparam name="T">Class type name</typeparam>
        /// <param name="item">Object (instance) of type <paramref name="T"/></param>
        /// <returns>Serialized object xml instance</returns>
        public static string Serialize<T>(T item) where T : class
        {
            string xml = "";

            XmlSerializer serializer = null;
            XmlWriter writer = null;
            // In order to put default namespace to the top on the xml element we use empty string
            // If we use a speciofic prefix it spreads the defulat namespace to the
            // bottom most element and default URI is bound to that prefix. Even NameTable.Add("")
            // didn't help because NameTable is internal and XmlSerializer never adds it. 
            // All other defualt prefixes like "xsi" are assigned to the top most element and used down the line.
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true,
                OmitXmlDeclaration = true
            };
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", NamespaceUri);

            MemoryStream stream = new MemoryStream();
            try
            {
                serializer = new XmlSerializer(typeof(T), NamespaceUri);
                writer = XmlWriter.Create(stream, settings);

                if (writer != null)
                {
                    serializer.Serialize(writer, item, namespaces);
                    writer.Close();
                    byte[] buff = stream.ToArray();

                    // Skips anything ahead of the first '<', such as a UTF-8 byte order mark
                    // written by XmlWriter.
                    int o = 0; // Find '<' beginning of root element
                    while (buff[o] != '<' && o < buff.Length) o++;
                    // The bytes are UTF-8, as XmlWriter writes them by default.
                    xml = Encoding.UTF8.GetString(buff, o, buff.Length - o);
                }
            }
            catch (Exception)
            {
                xml = null;
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
                stream.Close();
            }
            return xml;
        }
        #endregion XML File Serializers

        #region XML Deserializers

        /// <summary>
        /// DTDs are refused and no external resolver is used, so input cannot pull in outside
        /// entities.
        /// </summary>
        private static XmlReader CreateSafeReader(TextReader reader)
        {
            XmlReaderSettings settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            return XmlReader.Create(reader, settings);
        }

        /// <summary>
        /// XML stream deserializer
        /// </summary>
        /// <typeparam name="T">Class type name</typeparam>
        /// <param name="stream">XML stream within <paramref name="T"/> type is deserialized to</param>
        /// <returns>Deserialized <paramref name="T"/> type object.</returns>
        public static T Deserialize<T>(Stream stream) where T : class
        {
            XmlSerializer serializer = null;
            TextReader reader = null;
            try
            {
                serializer = new XmlSerializer(typeof(T), NamespaceUri);
                reader = new StreamReader(stream);
                T item = (T)serializer.Deserialize(CreateSafeReader(reader));
                reader.Close();
                return item;
            }
            catch (Exception)
            {
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
            return null;
        }

        /// <summary>
        /// XML string deserializer
        /// </summary>
        /// <typeparam name="T">Class type name</typeparam>
        /// <param name="str">XMl string within <paramref name="T"/> type is deserialized to</param>
        /// <returns>Deserialized <paramref name="T"/> type object.</returns>
        public static T Deserialize<T>(string str) where T : class
        {
            XmlSerializer serializer = null;
            TextReader reader = null;
            // The string is encoded as UTF-8, which the StreamReader below reads by default.
            MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(str));
            try
            {
                serializer = new XmlSerializer(typeof(T), NamespaceUri);
                reader = new StreamReader(stream);
                T item = (T)serializer.Deserialize(CreateSafeReader(reader));
                reader.Close();
                return item;
            }
            catch
            {
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
            return null;
        }
        #endregion XML Deserializers

        #endregion XML Serializers
    }
}
