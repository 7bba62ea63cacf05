using System;
using System.Configuration;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Xml;

namespace BrivoNia
{
    /// <summary>
    /// Keeps the settings in an XML file, one setting element per property holding the node that
    /// CustomSerializable writes for its value:
    /// &lt;settings&gt;&lt;setting name="Configuration"&gt;&lt;struct name="BrivoNia.Configuration"&gt;...
    /// </summary>
    public class CustomXmlSettingsProvider : SettingsProvider
    {
        public enum FolderType { APPLICATION };

        private static string configurationPath;

        /// <summary>
        /// Points every provider at fileName inside the given folder and reloads the settings from
        /// it.
        /// </summary>
        public static void SetConfigurationPath(ApplicationSettingsBase settings, string fileName, FolderType folderType)
        {
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            configurationPath = Path.Combine(folder, fileName);
            settings.Reload();
        }

        public override string ApplicationName { get; set; }

        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name ?? "CustomXmlSettingsProvider", config);
        }

        /// <summary>
        /// A missing file, or a setting without an entry in it, gives a null value.
        /// </summary>
        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            XmlDocument doc = new XmlDocument();
            if (configurationPath != null && File.Exists(configurationPath))
                doc.Load(configurationPath);
            SettingsPropertyValueCollection values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty property in collection)
            {
                SettingsPropertyValue value = new SettingsPropertyValue(property);
                value.PropertyValue = CustomSerializable.Unserialize(doc.SelectSingleNode("/settings/setting[@name='" + property.Name + "']/*"));
                value.IsDirty = false;
                values.Add(value);
            }
            return values;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("settings");
            doc.AppendChild(root);
            foreach (SettingsPropertyValue value in collection)
            {
                XmlNode node = value.PropertyValue == null ? null : CustomSerializable.Serialize(value.PropertyValue, doc) as XmlNode;
                if (node == null)
                    continue;
                XmlElement setting = doc.CreateElement("setting");
                setting.SetAttribute("name", value.Name);
                setting.AppendChild(node);
                root.AppendChild(setting);
            }
            doc.Save(configurationPath);
        }
    }
}
