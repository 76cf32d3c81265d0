using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace PelbeLia
{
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
