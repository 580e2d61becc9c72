using System;
using System.Reflection;
using PaintDotNet;

namespace LandscapeEffect {
    /// <summary>
    /// Each value comes from the assembly's attributes. A getter throws if its attribute is absent
    /// from the assembly.
    /// </summary>
    public class PluginSupportInfo : IPluginSupportInfo
    {
        public string Author {
            get { return GetType().Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright; }
        }

        public string Copyright {
            get { return GetType().Assembly.GetCustomAttribute<AssemblyDescriptionAttribute>().Description; }
        }

        public string DisplayName {
            get { return GetType().Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product; }
        }

        public Version Version {
            // This is the assembly version, so it must be changed in the assembly metadata.
            get { return GetType().Assembly.GetName().Version; }
        }

        public Uri WebsiteUri {
            get { return new Uri("https://ElvoZa.com/pdn"); }
        }
    }
}
