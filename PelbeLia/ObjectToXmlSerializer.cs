using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using CardReaderLib;

namespace PelbeLia
{

    /// <summary>
    /// Every method swallows exceptions. Most deserializers return null on any failure, including
    /// null or malformed input.
    /// </summary>
    public class ObjectToXmlSerializer
    {
        /// <summary>
        /// Added as an xmlns prefix named "schemaLocation", so it appears on the root as a
        /// namespace declaration, not as an xsi attribute.
        /// </summary>
        private readonly string schemaLocation = "https://www.evbetor.de/zaldetor/connetor/1.0/request.xsd";

        /// <summary>
        /// Writes through Utf8StringWriter so the XML declaration says utf-8. Returns null on
        /// failure.
        /// </summary>
        public virtual string SerializeZaldetor(Zaldetor zaldetor)
        {
            try
            {
                var xmlns = new XmlSerializerNamespaces();
                xmlns.Add("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                xmlns.Add("schemaLocation", schemaLocation);
                // The XmlSerializer(Type) constructor reuses its generated serializer assembly for
                // the same type, so building one per call does not regenerate it.
                var xmlSerializer = new XmlSerializer(typeof(Zaldetor));

                using (var textWriter = new Utf8StringWriter())
                {
                    xmlSerializer.Serialize(textWriter, zaldetor);
                    var serialization = textWriter.ToString();
                    textWriter.Close();
                    return serialization;
                }
            }
            catch (Exception)
            {
                return (null);
            }
        }

        /// <summary>
        /// Returns an empty string, not null, on failure, including when obj is null.
        /// </summary>
        public virtual String SerializeObject(Object obj)
        {
            try
            {
                // The runtime type of obj is serialized, not a declared base type, and its name
                // becomes the root element unless that type sets XmlRoot.
                var xmlSerializer = new XmlSerializer(obj.GetType());
                using (var textWriter = new Utf8StringWriter())
                {
                    xmlSerializer.Serialize(textWriter, obj);
                    var serialization = textWriter.ToString();
                    textWriter.Close();
                    return serialization;
                }
            }
            catch (Exception ex)
            {
                var x = ex.Message;
                return "";
            }
        }

        /// <summary>
        /// A null xml becomes an empty string, which fails to parse and so returns null.
        /// </summary>
        public virtual Zaldetor DeserializeZaldetor(String xml)
        {
            try
            {
                var ser = new XmlSerializer(typeof(Zaldetor));
                byte[] result = Encoding.UTF8.GetBytes(xml ?? "");
                var stream = new MemoryStream(result);
                var response = (Zaldetor)ser.Deserialize(stream);
                stream.Close();
                return response;
            }
            catch (Exception ex)
            {
                var x = ex.Message;
                return null;
            } 
        }

        public virtual List<OfflineAuthorization> DeserializeAuthorizes(String xml)
        {
            try
            {
                // With no XmlRoot override, the expected root is <ArrayOfOfflineAuthorization>.
                var ser = new XmlSerializer(typeof(List<OfflineAuthorization>));
                // Element names come from OfflineAuthorization's property names, and dates must be
                // in xs:dateTime form.
                var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml ?? ""));
                return (List<OfflineAuthorization>)ser.Deserialize(stream);
            }
            catch (Exception ex)
            {
                var x = ex.Message;
                return null;
            }
        }

        public virtual PipeRequests DeserializeToRequests(String sobj)
        {
            try
            {
                PipeRequests obj = null;
                var ser = new XmlSerializer(typeof(PipeRequests));
                // A null string makes StringReader throw, which is caught, so the method returns
                // null.
                using (TextReader reader = new StringReader(sobj))
                {
                    obj = (PipeRequests)ser.Deserialize(reader);
                }

                return obj;
            }
            catch (Exception)
            {
                return (null);
            }
        }

        public virtual ReaderPipeRequests DeserializeToReaderRequests(String sobj)
        {
            try
            {
                ReaderPipeRequests obj = null;
                var ser = new XmlSerializer(typeof(ReaderPipeRequests));
                // As with DeserializeToRequests, a null string makes StringReader throw, and null
                // is returned.
                using (TextReader reader = new StringReader(sobj))
                {
                    obj = (ReaderPipeRequests)ser.Deserialize(reader);
                }

                return obj;
            }
            catch (Exception)
            {
                return (null);
            }
        }

        public virtual Authorize DeserializeToAuthorization(String sobj)
        {
            try
            {
                Authorize obj = null;
                // Authorize has no XmlRoot, so the root element must be <Authorize>, matching the
                // class name case-sensitively.
                var ser = new XmlSerializer(typeof(Authorize));
                using (TextReader reader = new StringReader(sobj))
                {
                    // Unknown elements and attributes are skipped silently and missing ones leave
                    // properties null. A null result therefore means unreadable XML or a wrong
                    // root, not a field mismatch.
                    obj = (Authorize)ser.Deserialize(reader);
                }

                return obj;
            }
            catch (Exception)
            {
                return (null);
            }
        }

        public virtual Updates DeserializeToUpdates(String sobj)
        {
            try
            {
                Updates obj = null;
                var ser = new XmlSerializer(typeof(Updates));
                using (TextReader reader = new StringReader(sobj))
                {
                    obj = (Updates)ser.Deserialize(reader);
                }

                return obj;
            }
            catch (Exception)
            {
                return (null);
            }
        }

        public virtual List<ICardReader> DeserializeToReader(String sobj)
        {
            try
            {
                List<ICardReader> obj = null;
                // A null string or an unreadable document ends in the catch and returns null.
                // There is no separate error value.
                var ser = new XmlSerializer(typeof(List<ICardReader>));
                using (TextReader reader = new StringReader(sobj))
                {
                    obj = (List<ICardReader>)ser.Deserialize(reader);
                }

                return obj;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public virtual ICardReaderManager DeserializeToReaderManager(String sobj)
        {
            try
            {
                ICardReaderManager obj;
                var ser = new XmlSerializer(typeof(ICardReaderManager));
                using (TextReader reader = new StringReader(sobj))
                {
                    obj = (ICardReaderManager)ser.Deserialize(reader);
                }

                return obj;
            }
            catch (Exception)
            {
                return null;
            }
        }
        public virtual Readers DeserializeToReaders(String sobj)
        {
            try
            {
                Readers obj;
                var ser = new XmlSerializer(typeof(Readers));
                using (TextReader reader = new StringReader(sobj))
                {
                    obj = (Readers)ser.Deserialize(reader);
                }

                return obj;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public virtual Configuration[] DeserializeToConfigurations(String sobj)
        {
            try
            {
                Configuration[] obj;
                // Expects a root of ArrayOfConfiguration, not a "zaldetor" wrapper.
                var ser = new XmlSerializer(typeof(Configuration[]));
                using (TextReader reader = new StringReader(sobj))
                {
                    // An empty <ArrayOfConfiguration/> yields an empty array, not null, so a
                    // caller can tell no data apart from a failure.
                    obj = (Configuration[])ser.Deserialize(reader);
                }

                return obj;
            }
            catch (Exception ex)
            {
                var x = ex.Message;
                return null;
            }
        }

        public virtual Messages DeserializeMessages(string messages)
        {
            try
            {
                Messages obj;
                var ser = new XmlSerializer(typeof(Messages));
                using (TextReader reader = new StringReader(messages))
                {
                    obj = (Messages)ser.Deserialize(reader);
                }

                return obj;
            }
            catch (Exception ex)
            {
                var x = ex.Message;
                return null;
            }
        }

        public virtual Reclaim DeserializeToReclaim(String message)
        {
            try
            {
                Reclaim obj;
                var ser = new XmlSerializer(typeof(Reclaim));
                using (TextReader reader = new StringReader(message))
                {
                    obj = (Reclaim)ser.Deserialize(reader);
                }

                return obj;
            }
            catch (Exception ex)
            {
                var x = ex.Message;
                return null;
            }
        }

        public virtual List<String> DeserializeToStringList(String message)
        {
            try
            {
                List<String> obj;
                // Expects ArrayOfString with "string" items.
                var ser = new XmlSerializer(typeof(List<String>));
                using (TextReader reader = new StringReader(message))
                {
                    // An empty list comes back as an empty List, not null.
                    obj = (List<String>)ser.Deserialize(reader);
                }

                return obj;
            }
            catch (Exception ex)
            {
                var x = ex.Message;
                return null;
            }
        }

        public virtual ConnectionTest DeserializeToConnectionTest(string message)
        {
            try
            {
                ConnectionTest obj;
                var ser = new XmlSerializer(typeof(ConnectionTest));
                using (TextReader reader = new StringReader(message))
                {
                    obj = (ConnectionTest)ser.Deserialize(reader);
                }

                return obj;
            }
            catch (Exception ex)
            {
                var x = ex.Message;
                return null;
            }
        }

        public virtual CustomizedStyle DeserializeToCustomizedStyle(string message)
        {
            try
            {
                CustomizedStyle obj;
                // As in the other deserializers, a failure of any kind returns null and the
                // exception message is dropped.
                var ser = new XmlSerializer(typeof(CustomizedStyle));
                using (TextReader reader = new StringReader(message))
                {
                    obj = (CustomizedStyle)ser.Deserialize(reader);
                }

                return obj;
            }
            catch (Exception ex)
            {
                var x = ex.Message;
                return null;
            }
        }
    }
}
