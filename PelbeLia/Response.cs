using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace PelbeLia
{
    /// <summary>
    /// Connection test exchange. "result" is an attribute, and everything else is nested elements.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [Serializable]
    public class ConnectionTest
    {
        [XmlElement("test")]
        public virtual String Test { get; set; }

        [XmlElement("client")]
        public Client Client { get; set; }

        [XmlElement("os")]
        public OperatingSystem OpSystem { get; set; }

        [XmlElement("readers")]
        public Readers Readers { get; set; }

        [XmlAttribute("result")]
        public virtual String Result { get; set; }

        [XmlElement("partner")]
        public Partner Partner { get; set; }

        [XmlElement("messages")]
        public Messages Messages { get; set; }
    }

    [ExcludeFromCodeCoverage]
    [Serializable]
    public class Partner
    {
        [XmlElement("name")]
        public virtual String Name { get; set; }

        [XmlElement("address")]
        public virtual String Address { get; set; }

        [XmlElement("postalCode")]
        public virtual String PostalCode { get; set; }

        [XmlElement("city")]
        public virtual String City { get; set; }
    }

    [ExcludeFromCodeCoverage]
    [Serializable]
    public class Modules
    {
        /// <summary>
        /// Starts as an empty list, so reading Module never yields null unless it is set to null.
        /// </summary>
        [XmlElement("module")]
        public List<Module> Module
        {
            get { return modules; }
            set { modules = value; }
        }

        private List<Module> modules = new List<Module>();
    }

    [ExcludeFromCodeCoverage]
    [Serializable]
    public class Module
    {
        [XmlElement("name")]
        public virtual String Name { get; set; }

        [XmlElement("version")]
        public virtual String Version { get; set; }

    }

    [ExcludeFromCodeCoverage]
    [Serializable]
    public class Readers
    {
        /// <summary>
        /// Starts as an empty list; each "reader" element is added to it.
        /// </summary>
        [XmlElement("reader")]
        public List<Reader> Reader
        {
            get { return reader; }
            set { reader = value; }
        }

        private List<Reader> reader = new List<Reader>();
    }

    [ExcludeFromCodeCoverage]
    [Serializable]
    public class Reader
    {
        /// <summary>
        /// XmlSerializer reads this as xs:boolean, so only "true", "false", "1" and "0" are
        /// accepted.
        /// </summary>
        [XmlAttribute("selected")]
        public bool Selected { get; set; }

        [XmlElement("manufacturer")]
        public virtual String Manufacturer { get; set; }

        [XmlElement("name")]
        public virtual String Name { get; set; }

        [XmlElement("uuid")]
        public virtual String DeviceId { get; set; }

        [XmlElement("vid")]
        public virtual String Vid { get; set; }

        [XmlElement("pid")]
        public virtual String Pid { get; set; }

        [XmlElement("serialNum")]
        public virtual String SerialNumber { get; set; }
        
        [XmlElement("driver")]
        public Driver Driver { get; set; }

    }

    [ExcludeFromCodeCoverage]
    [Serializable]
    public class Driver
    {
        [XmlElement("name")]
        public virtual String Name { get; set; }

        [XmlElement("version")]
        public virtual String Version { get; set; }

    }

    /// <summary>
    /// Layout with no XML attributes, so elements take the property names as written (Width,
    /// Picture, and so on), and ints must parse or the whole read fails.
    /// </summary>
    [Serializable]
    public class CustomizedStyle
    {
        public int Width { get; set; }
        public int Height { get; set; }

        public Picture Picture { get; set; }

        public CompanyLabel Company { get; set; }

        public NameLabel Name { get; set; }

        public MessageBox Message { get; set; }
    }

    [Serializable]
    public class Picture
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Y { get; set; }
        public int X { get; set; }
    }

    [Serializable]
    public class CompanyLabel
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Y { get; set; }
        public int X { get; set; }
    }

    [Serializable]
    public class NameLabel
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Y { get; set; }
        public int X { get; set; }
    }

    [Serializable]
    public class MessageBox
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Y { get; set; }
        public int X { get; set; }
    }

    [ExcludeFromCodeCoverage]
    [Serializable]
    public class Messages
    {
        /// <summary>
        /// The list is created up front so callers can add messages without a null check.
        /// </summary>
        public Messages()
        {
            SystemMessages = new List<Message>();
        }
        /// <summary>
        /// Each item is an element named "messages" inside the "messages" wrapper.
        /// </summary>
        [XmlElement("messages")]
        public virtual List<Message> SystemMessages { get; set; }
    }

    [ExcludeFromCodeCoverage]
    [Serializable]
    public class Message
    {
        public Message()
        {
        }

        [XmlAttribute("id")]
        public virtual String Id { get; set; }

        [XmlElement("display")] public Display Display { get; set; }

        [XmlElement("title")]
        public virtual String Title { get; set; }

        [XmlElement("abstract")]
        public virtual String Abstract { get; set; }

        [XmlElement("description")]
        public virtual String Description { get; set; }
    }

    [ExcludeFromCodeCoverage]
    [Serializable]
    public class Display
    {
        public Display()
        {
        }

        /// <summary>
        /// Display window and refresh values are kept as raw strings; no time parsing happens here.
        /// </summary>
        [XmlAttribute("refresh")]
        public virtual String Refresh { get; set; }

        [XmlElement("trayIcon")]
        public virtual String TrayIcon { get; set; }

        [XmlElement("from")]
        public virtual String FromTimestamp { get; set; }
        
        [XmlElement("to")]
        public virtual String ToTimestamp { get; set; }

        [XmlElement("constraints")]
        public Constraints Constraints { get; set; }
    }

    [ExcludeFromCodeCoverage]
    [Serializable]
    public class Constraints
    {
        [XmlElement("os")]
        public OperatingSystem Os { get; set; }
    }
}
