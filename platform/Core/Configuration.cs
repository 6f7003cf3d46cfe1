using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TrackIt.Framework.ErrorHandling;

namespace TrackIt.Core.Configuration
{
    /// <summary>
    /// Reads and writes component configuration files. The defaults ship beside the program as
    /// &lt;name&gt;.default.config; saved files are &lt;name&gt;.config and &lt;name&gt;.remote.config
    /// in ConfigurationDirectory. Every Get returns a fresh copy.
    /// </summary>
    public static class RampComponentConfiguration
    {
        private static string _configurationDirectory = AppContext.BaseDirectory;

        public static string ConfigurationDirectory
        {
            get { return _configurationDirectory; }
            set { _configurationDirectory = value; }
        }

        public static ConfigurationSection GetComponentConfigurationDefault(string componentName)
        {
            return Load(Path.Combine(AppContext.BaseDirectory, componentName + ".default.config"));
        }

        public static ConfigurationSection GetComponentConfiguration(string componentName)
        {
            return LoadSaved(componentName, ".config");
        }

        public static void SaveComponentConfiguration(string componentName, ConfigurationSection section)
        {
            Save(componentName, ".config", section);
        }

        public static ConfigurationSection GetComponentRemoteConfiguration(string componentName)
        {
            return LoadSaved(componentName, ".remote.config");
        }

        public static void SaveComponentRemoteConfiguration(string componentName, ConfigurationSection section)
        {
            Save(componentName, ".remote.config", section);
        }

        private static ConfigurationSection LoadSaved(string componentName, string extension)
        {
            string path = Path.Combine(ConfigurationDirectory, componentName + extension);
            return File.Exists(path) ? Load(path) : GetComponentConfigurationDefault(componentName);
        }

        private static ConfigurationSection Load(string path)
        {
            return new ConfigurationSection(XElement.Load(path));
        }

        private static void Save(string componentName, string extension, ConfigurationSection section)
        {
            Directory.CreateDirectory(ConfigurationDirectory);
            section.Element.Save(Path.Combine(ConfigurationDirectory, componentName + extension));
        }
    }

    /// <summary>
    /// A component's root element or one of its named sections. A subsection finds its element
    /// through its root on every read, so a change to the root is seen by a subsection fetched
    /// earlier.
    /// </summary>
    public class ConfigurationSection
    {
        private const string SectionElementName = "section";
        private const string ParameterElementName = "parameter";
        private const string NameAttributeName = "name";

        private readonly XElement _root;
        private readonly ConfigurationSection _parent;
        private readonly string _name;

        internal ConfigurationSection(XElement root)
        {
            _root = root;
        }

        private ConfigurationSection(ConfigurationSection parent, string name)
        {
            _parent = parent;
            _name = name;
        }

        internal XElement Element
        {
            get { return _parent == null ? _root : GetOrAddChild(_parent.Element, SectionElementName, _name); }
        }

        public ConfigurationSection GetSubsection(string name)
        {
            return new ConfigurationSection(this, name);
        }

        /// <summary>
        /// Null when the parameter or the attribute is absent.
        /// </summary>
        public string GetAttributeValue(string parameter, string attribute)
        {
            XElement element = Element.Elements(ParameterElementName).FirstOrDefault(e => (string)e.Attribute(NameAttributeName) == parameter);
            return element == null ? null : (string)element.Attribute(attribute);
        }

        /// <summary>
        /// Creates the parameter when it is missing.
        /// </summary>
        public void SetParameterAttributeValue(string parameter, string attribute, string value)
        {
            GetOrAddChild(Element, ParameterElementName, parameter).SetAttributeValue(attribute, value);
        }

        /// <summary>
        /// Replaces this section's content with a copy of the other's.
        /// </summary>
        internal void CopyFrom(ConfigurationSection other)
        {
            XElement source = new XElement(other.Element);
            Element.ReplaceAll(source.Attributes(), source.Nodes());
        }

        private static XElement GetOrAddChild(XElement parent, string elementName, string name)
        {
            XElement child = parent.Elements(elementName).FirstOrDefault(e => (string)e.Attribute(NameAttributeName) == name);
            if (child == null)
            {
                child = new XElement(elementName, new XAttribute(NameAttributeName, name));
                parent.Add(child);
            }
            return child;
        }
    }

    /// <summary>
    /// The deployment parameter of a component: the class that implements it and its optional
    /// observer. Read from the configuration on every access.
    /// </summary>
    public class ComponentDeploymentSpec
    {
        private const string DeploymentParameterName = "deployment";
        private readonly string _componentName;

        public ComponentDeploymentSpec(string componentName)
        {
            _componentName = componentName;
        }

        public string ImplementationClass
        {
            get { return RampComponentConfiguration.GetComponentConfiguration(_componentName).GetAttributeValue(DeploymentParameterName, "implementationClass"); }
        }

        public string ObserverClass
        {
            get { return RampComponentConfiguration.GetComponentConfiguration(_componentName).GetAttributeValue(DeploymentParameterName, "observerClass"); }
        }
    }

    /// <summary>
    /// Base of a component's other settings.
    /// </summary>
    public class OtherComponentConfiguration
    {
        protected OtherComponentConfiguration(string componentName)
        {
            ComponentName = componentName;
        }

        protected string ComponentName { get; private set; }
    }

    /// <summary>
    /// Base of a handler for one part of a component's configuration. A setter flags its change;
    /// SaveChanges copies the flagged values into the latest configuration and saves it.
    /// </summary>
    public abstract class ConfigurationDataHandler
    {
        private readonly string _componentName;
        private readonly ConfigurationSection _componentRootSection;
        private readonly ConfigurationUpdateFlagCollection _configurationUpdateFlags = new ConfigurationUpdateFlagCollection();

        protected ConfigurationDataHandler(string componentName)
        {
            _componentName = componentName;
            _componentRootSection = RampComponentConfiguration.GetComponentConfiguration(componentName);
        }

        protected ConfigurationSection ComponentRootSection
        {
            get { return _componentRootSection; }
        }

        protected ConfigurationUpdateFlagCollection ConfigurationUpdateFlags
        {
            get { return _configurationUpdateFlags; }
        }

        protected bool IsEnabled(ConfigurationSection section, string parameter)
        {
            bool enabled;
            return bool.TryParse(section.GetAttributeValue(parameter, "enable"), out enabled) && enabled;
        }

        /// <summary>
        /// Puts the default file's values into this handler's root.
        /// </summary>
        public void RestoreDefaultValues()
        {
            _componentRootSection.CopyFrom(RampComponentConfiguration.GetComponentConfigurationDefault(_componentName));
        }

        public abstract ConfigurationDataHandler GetDefaultValues();

        protected abstract void SaveChangesCore(ConfigurationSection latestComponentRootSection);

        public void SaveChanges()
        {
            ConfigurationSection latestComponentRootSection = RampComponentConfiguration.GetComponentConfiguration(_componentName);
            SaveChangesCore(latestComponentRootSection);
            RampComponentConfiguration.SaveComponentConfiguration(_componentName, latestComponentRootSection);
            _configurationUpdateFlags.Clear();
        }

        /// <summary>
        /// Change flags by key; a key never set reads false.
        /// </summary>
        protected class ConfigurationUpdateFlagCollection
        {
            private readonly Dictionary<string, bool> _flags = new Dictionary<string, bool>();

            public bool this[string key]
            {
                get { bool value; return _flags.TryGetValue(key, out value) && value; }
                set { _flags[key] = value; }
            }

            internal void Clear()
            {
                _flags.Clear();
            }
        }
    }

    [Serializable]
    public sealed class ConfigurationErrorCode : ErrorCode
    {
        [DefaultErrorMessage("The component could not be started from its configuration: {0}")]
        public static readonly ConfigurationErrorCode ConfigurationBoostrapError = new ConfigurationErrorCode("Core.Configuration.001");

        private ConfigurationErrorCode(string code) : base(code) { }
    }

    [Serializable]
    public class ConfigurationException : BaseException
    {
        public ConfigurationException(ConfigurationErrorCode code, params object[] parameters) : base(code, parameters) { }
    }
}
