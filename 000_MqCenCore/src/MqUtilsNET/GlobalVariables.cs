using System;
using System.Linq;
using MqCenCore;

namespace MqUtilsNET
{
    /// <summary>
    /// The install's system settings by their Setting name, read with the install's own session.
    /// </summary>
    public static class GlobalVariables
    {
        public static VariableCollection Variables { get; } = new VariableCollection();

        /// <summary>
        /// The setting's value; "" for a name that is no setting.
        /// </summary>
        public static string Get(string name)
        {
            MqCensusSessionCore session = MqCensusSessionCore.OpenServiceSession();
            return session != null && Enum.TryParse(name, out ConfigurationItemManager.Setting setting) ? session.Settings.GetSettingValue(setting) : "";
        }

        public class VariableCollection
        {
            public string this[string name]
            {
                get { return Get(name); }
            }
        }
    }

    public static class URI
    {
        /// <summary>
        /// Joins the parts of a path with single slashes; a leading slash of the first part stays.
        /// </summary>
        public static string Combine(params string[] parts)
        {
            return (parts.Length > 0 && parts[0].StartsWith("/") ? "/" : "") + string.Join("/", parts.Select(p => p.IfNull().Trim('/')).Where(p => p != ""));
        }
    }
}
