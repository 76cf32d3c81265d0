using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace PelbeLia
{
    public class Request
    {
        private PipeCodes pipeCode = PipeCodes.message;

        private String message = "";

        public Request() { }

        public Request(PipeCodes pipeCode, String message)
        {
            this.pipeCode = pipeCode;
            this.message = message;
        }

        /// <summary>
        /// Message keeps its empty default here, so a request built from a code alone never carries
        /// null text.
        /// </summary>
        public Request(PipeCodes pipeCode)
        {
            this.pipeCode = pipeCode;
        }

        public PipeCodes PipeCode
        {
            get { return pipeCode; }
            set { pipeCode = value; }
        }

        public virtual String Message
        {
            get { return message; }
            set { message = value; }
        }
    }

    /// <summary>
    /// One configuration entry. Its "configKey" attribute uses the same XML name as the root's
    /// Hash, but sits on this element.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [Serializable]
    public class Configuration
    {
        public Configuration()
        {   
        }


        [XmlAttribute("for")]
        public virtual String For { get; set; }

        [XmlAttribute("configKey")]
        public virtual String ClientHash { get; set; }

        [XmlAttribute("type")]
        public virtual String ConnectionType { get; set; }

        [XmlElement("description")]
        public virtual String Description { get; set; }

        [XmlElement("auth_mode")]
        public virtual String AuthorizationMode { get; set; }

        /// <summary>
        /// Named URLs and typed settings are lists of elements whose value is the element text.
        /// </summary>
        [XmlElement("urls")]
        public Urls ServerUrl { get; set; }

        [XmlElement("settings")]
        public ConfigSettings ConfSettings { get; set; }

        [XmlElement("name")]
        public virtual String Name { get; set; }
        
    }

    [ExcludeFromCodeCoverage]
    [Serializable]
    public class ConfigSettings
    {
        /// <summary>
        /// Each "setting" element repeats directly under "settings" with no extra wrapper.
        /// </summary>
        [XmlElement("setting")]
        public List<Setting> KeySetting { get; set; }
    }

    [ExcludeFromCodeCoverage]
    [Serializable]
    public class Setting
    {
        [XmlAttribute("name")]
        public virtual String Name { get; set; }

        [XmlAttribute("type")]
        public virtual String Type { get; set; }

        /// <summary>
        /// The value is the element text, so it is always a string regardless of the type
        /// attribute.
        /// </summary>
        [XmlText]
        public virtual String Value { get; set; }
    }

    [ExcludeFromCodeCoverage]
    [Serializable]
    public class Urls
    {
        [XmlElement("url")]
        public List<Url> Url { get; set; }
    }

    [ExcludeFromCodeCoverage]
    [Serializable]
    public class Url
    {
        [XmlAttribute("name")]
        public virtual String Name { get; set; }

        [XmlText]
        public virtual String Value { get; set; }

    }
}
