// Stand-in for EPiServer CMS 6's plug-in attributes and plug-in settings store (EPiServer.PlugIn), not EPiServer itself.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace EPiServer.PlugIn
{
    public enum PlugInArea
    {
        None
    }

    public class ScheduledPlugInAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public string LanguagePath { get; set; }
        public string HelpFile { get; set; }
    }

    public class GuiPlugInAttribute : Attribute
    {
        public PlugInArea Area { get; set; }
        public string LanguagePath { get; set; }
    }

    public class PlugInPropertyAttribute : Attribute
    {
        public string Description { get; set; }
        public Type AdminControl { get; set; }
        public string AdminControlValue { get; set; }
        public string LanguagePath { get; set; }
    }

    public static class PlugInSettings
    {
        private static readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public static event EventHandler SettingsChanged;

        // What EPiServer's admin settings page does on save: each value passes through the property's admin control.
        public static void Save(Type plugInType, IDictionary<string, object> values)
        {
            foreach (PropertyInfo property in plugInType.GetProperties())
            {
                PlugInPropertyAttribute attribute = property.GetCustomAttribute<PlugInPropertyAttribute>();
                if (attribute == null || !values.ContainsKey(property.Name))
                    continue;

                object control = Activator.CreateInstance(attribute.AdminControl);
                PropertyInfo controlValue = attribute.AdminControl.GetProperty(attribute.AdminControlValue);
                controlValue.SetValue(control, Convert.ChangeType(values[property.Name], controlValue.PropertyType));
                // Values are kept only in this static dictionary for the life of the process;
                // EPiServer stores plug-in settings in the site's database.
                _values[plugInType.FullName + "." + property.Name] = controlValue.GetValue(control);
            }

            if (SettingsChanged != null)
                SettingsChanged(null, EventArgs.Empty);
        }

        public static void AutoPopulate(object plugIn)
        {
            foreach (PropertyInfo property in plugIn.GetType().GetProperties())
            {
                object value;
                if (property.IsDefined(typeof(PlugInPropertyAttribute)) && _values.TryGetValue(plugIn.GetType().FullName + "." + property.Name, out value))
                    property.SetValue(plugIn, Convert.ChangeType(value, property.PropertyType));
            }
        }
    }
}
