using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace PelbeLia
{
    /// <summary>
    /// Wire format for one card authorization. Status, mode, type and repeat flag are attributes;
    /// the rest are child elements. Every value stays a raw string, so nothing is parsed or checked
    /// on read.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [Serializable]
    public class Authorize
    {
        [XmlAttribute("mode")]
        public virtual String Mode { get; set; }

        [XmlAttribute("status")]
        public virtual String State { get; set; }

        [XmlAttribute("type")]
        public virtual String Type { get; set; }

        /// <summary>
        /// The XML attribute is "repeated"; the XML name is fixed here, so the C# property can be
        /// renamed without changing the wire format.
        /// </summary>
        [XmlAttribute("repeated")]
        public virtual String Repeated { get; set; }

        [XmlElement("carduid")]
        public virtual String CardId { get; set; }

        [XmlElement("product")]
        public virtual String ProductId { get; set; }

        [XmlElement("timestamp")]
        public virtual String Timestamp { get; set; }

        [XmlElement("transId")]
        public virtual string TransactionId { get; set; }

        /// <summary>
        /// Element name is "customer", not "user"; renaming the XML name breaks the exchange with
        /// the server.
        /// </summary>
        [XmlElement("customer")]
        public virtual User User { get; set; }

        [XmlElement("message")]
        public virtual string Message { get; set; }
    }

    /// <summary>
    /// Customer details, shared by Authorize and Reclaim.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [Serializable]
    public class User
    {
        [XmlElement("title")]
        public virtual String Title { get; set; }

        [XmlElement("firstname")]
        public virtual string Firstname { get; set; }

        [XmlElement("lastname")]
        public virtual string Lastname { get; set; }

        [XmlElement("addendum")]
        public virtual string Addendum { get; set; }

        [XmlElement("company")]
        public virtual Company Company { get; set; }

        [XmlElement("image")]
        public virtual Image Image { get; set; }
    }

    public class Image
    {
        /// <summary>
        /// The image payload is the element's text content, not a child element; "renew" sits
        /// beside it as an attribute.
        /// </summary>
        [XmlText]
        public virtual string Data { get; set; }

        [XmlAttribute("renew")]
        public virtual string Renew { get; set; }
    }

    public class Company
    {
        [XmlElement("name")]
        public virtual string name { get; set; }
    }
}
