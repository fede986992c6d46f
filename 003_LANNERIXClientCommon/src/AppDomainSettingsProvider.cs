using System.Configuration;

namespace LANNERIX.Client.Common
{
    /// <summary>
    /// Reads application settings from the configuration file of the current AppDomain. The client
    /// application runs in an AppDomain of its own, which has the host's configuration file but no
    /// entry assembly, and Mono's default provider finds the file through the entry assembly.
    /// </summary>
    public class AppDomainSettingsProvider : LocalFileSettingsProvider
    {
        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            ClientSettingsSection section = ConfigurationManager.GetSection("applicationSettings/" + context["GroupName"]) as ClientSettingsSection;
            SettingsPropertyValueCollection values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty property in collection)
            {
                SettingElement element = (section == null) ? null : section.Settings.Get(property.Name);
                SettingsPropertyValue value = new SettingsPropertyValue(property);
                value.SerializedValue = (element == null) ? property.DefaultValue : element.Value.ValueXml.InnerText;
                values.Add(value);
            }
            return values;
        }
    }
}
