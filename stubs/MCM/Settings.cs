// Replacement of MCM (Mod Configuration Menu): global settings classes, their attributes and the file each is kept in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using MCM.Abstractions.Attributes;
using MCM.Abstractions.Base;
using MCM.Implementation;
using Newtonsoft.Json.Linq;

namespace MCM.Abstractions.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public abstract class BaseSettingPropertyAttribute : Attribute
    {
        protected BaseSettingPropertyAttribute(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }
        public int Order { get; set; }
        public bool RequireRestart { get; set; } = true;
        public string HintText { get; set; } = "";
    }
}

namespace MCM.Abstractions.Attributes.v2
{
    /// <summary>
    /// This stub declares only the bool and text setting kinds; MCM's v2 attributes also include
    /// integer, floating-point integer, dropdown and button settings.
    /// </summary>
    public sealed class SettingPropertyBoolAttribute : BaseSettingPropertyAttribute
    {
        public SettingPropertyBoolAttribute(string displayName) : base(displayName)
        {
        }
    }

    public sealed class SettingPropertyTextAttribute : BaseSettingPropertyAttribute
    {
        public SettingPropertyTextAttribute(string displayName) : base(displayName)
        {
        }
    }
}

namespace MCM.Abstractions
{
    public interface ISettingsPropertyDefinition
    {
        string DisplayName { get; }
        PropertyInfo Property { get; }
    }

    public class SettingsPropertyDefinition : ISettingsPropertyDefinition
    {
        public SettingsPropertyDefinition(PropertyInfo property, BaseSettingPropertyAttribute attribute)
        {
            Property = property;
            Id = property.Name;
            DisplayName = attribute.DisplayName;
            Order = attribute.Order;
        }

        public string Id { get; }
        public string DisplayName { get; }
        public int Order { get; }
        public PropertyInfo Property { get; }
    }
}

namespace MCM.Abstractions.Base
{
    public abstract class BaseSettings
    {
        public abstract string Id { get; }
        public abstract string DisplayName { get; }
        public virtual string FolderName => "";
        public virtual string FormatType => "json";
    }
}

namespace MCM.Abstractions.Base.Global
{
    /// <summary>
    /// One instance per settings class, read from MCM's file for it
    /// (Configs/ModSettings/Global/FolderName/Id.json under the game's documents folder); the properties
    /// the menu lists take their value from the file, where it has one.
    /// </summary>
    public abstract class GlobalSettings<T> : BaseSettings where T : GlobalSettings<T>, new()
    {
        private static T _instance;

        public static T Instance => _instance ?? (_instance = Load());

        /// <summary>
        /// The stub reads the file once, on the first access of Instance, and never writes it. In
        /// MCM, values edited in its menu are saved back to this file.
        /// </summary>
        private static T Load()
        {
            var settings = new T();
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Mount and Blade II Bannerlord",
                "Configs", "ModSettings", "Global", settings.FolderName, settings.Id + ".json");
            if (!File.Exists(file))
                return settings;
            JObject values = JObject.Parse(File.ReadAllText(file));
            foreach (ISettingsPropertyDefinition definition in new AttributeSettingsPropertyDiscoverer().GetProperties(settings))
            {
                JToken value = values[definition.Property.Name];
                if (value != null && value.Type != JTokenType.Null)
                    definition.Property.SetValue(settings, value.ToObject(definition.Property.PropertyType));
            }
            return settings;
        }
    }

    public abstract class AttributeGlobalSettings<T> : GlobalSettings<T> where T : GlobalSettings<T>, new()
    {
    }
}

namespace MCM.Implementation
{
    /// <summary>Lists a settings class's properties that carry a setting attribute, in menu order.</summary>
    public class AttributeSettingsPropertyDiscoverer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerable<MCM.Abstractions.ISettingsPropertyDefinition> GetProperties(BaseSettings settings)
        {
            return settings.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(property => new { property, attribute = property.GetCustomAttribute<BaseSettingPropertyAttribute>(true) })
                .Where(x => x.attribute != null)
                .Select(x => new MCM.Abstractions.SettingsPropertyDefinition(x.property, x.attribute))
                .OrderBy(definition => definition.Order)
                .ToList();
        }
    }
}
