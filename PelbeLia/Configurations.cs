using System;
using System.Diagnostics.CodeAnalysis;

namespace PelbeLia
{
    /// <summary>
    /// Holds the configs with a one-slot array by default, so Configs is never null until it is
    /// set.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [Serializable]
    public class Configurations
    {
        public Configurations()
        {
        }

        private Configuration[] configs = new Configuration[1];

        public virtual Configuration[] Configs
        {
            get { return configs; }
            set { configs = value; }
        }
    }
}
