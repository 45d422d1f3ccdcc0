// Stand-in for the Bluegrams.Application namespace of the PortableSettingsProvider package, written
// from the project's callers only (Settings.ConfigureSettings): a settings provider that keeps the
// user-scoped settings in one plain XML file, Path.Combine(SettingsDirectory, SettingsFileName),
// with one element per setting. Application-scoped settings and values missing from the file take
// their defaults.
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Bluegrams.Application
{
    public abstract class PortableSettingsProviderBase : SettingsProvider
    {
        /// <summary>
        /// The folder of the settings file; the program's folder unless set.
        /// </summary>
        public static string SettingsDirectory { get; set; } = System.AppDomain.CurrentDomain.BaseDirectory;

        public override string ApplicationName { get; set; }
    }

    public class PortableSettingsProvider : PortableSettingsProviderBase
    {
        public static string SettingsFileName { get; set; } = "settings.config";

        private const string RootName = "settings";

        private static string SettingsPath
        {
            get { return Path.Combine(SettingsDirectory, SettingsFileName); }
        }

        /// <summary>
        /// Makes each settings object load from and save to the settings file, then reloads it.
        /// </summary>
        public static void ApplyProvider(params ApplicationSettingsBase[] settingsList)
        {
            foreach (ApplicationSettingsBase settings in settingsList)
            {
                PortableSettingsProvider provider = new PortableSettingsProvider();
                provider.Initialize(nameof(PortableSettingsProvider), null);
                settings.Providers.Add(provider);
                foreach (SettingsProperty property in settings.Properties)
                {
                    property.Provider = provider;
                }
                settings.Reload();
            }
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            XElement root = Load();
            SettingsPropertyValueCollection values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty property in collection)
            {
                SettingsPropertyValue value = new SettingsPropertyValue(property);
                XElement element = IsUserScoped(property) ? root.Element(property.Name) : null;
                if (element != null)
                {
                    // An XML-serialized value is kept as the element's child; an empty element
                    // leaves the default in place.
                    if (property.SerializeAs == SettingsSerializeAs.Xml)
                    {
                        XElement child = element.Elements().FirstOrDefault();
                        if (child != null)
                        {
                            value.SerializedValue = child.ToString();
                        }
                    }
                    else
                    {
                        value.SerializedValue = element.Value;
                    }
                }
                value.IsDirty = false;
                values.Add(value);
            }
            return values;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            XElement root = Load();
            foreach (SettingsPropertyValue value in collection)
            {
                // Only values assigned (or reference values read) since loading are written; the
                // others keep what the file holds, or their default when it holds nothing.
                if (!IsUserScoped(value.Property) || !value.IsDirty)
                {
                    continue;
                }
                // A null value is written as an empty element.
                XElement element = new XElement(value.Name);
                string serialized = value.SerializedValue as string;
                if (!string.IsNullOrEmpty(serialized))
                {
                    if (value.Property.SerializeAs == SettingsSerializeAs.Xml)
                    {
                        element.Add(XElement.Parse(serialized));
                    }
                    else
                    {
                        element.Value = serialized;
                    }
                }
                XElement old = root.Element(value.Name);
                if (old != null)
                {
                    old.ReplaceWith(element);
                }
                else
                {
                    root.Add(element);
                }
                value.IsDirty = false;
            }
            // The layout whitespace kept by Load is dropped so the file is indented afresh.
            root.Nodes().OfType<XText>().Remove();
            Directory.CreateDirectory(SettingsDirectory);
            new XDocument(root).Save(SettingsPath);
        }

        private static bool IsUserScoped(SettingsProperty property)
        {
            return property.Attributes[typeof(UserScopedSettingAttribute)] != null;
        }

        // The settings as saved, or an empty root when there is no file yet.
        private static XElement Load()
        {
            if (File.Exists(SettingsPath))
            {
                // Whitespace is kept, so a value of only spaces reads back as it was written.
                return XDocument.Load(SettingsPath, LoadOptions.PreserveWhitespace).Root;
            }
            return new XElement(RootName);
        }
    }
}
