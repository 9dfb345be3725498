// Stand-in for the host's configuration attributes, which mark processor properties for its
// settings screen, and its JSON helper.
using System;
using System.Web.Script.Serialization;

namespace Mongoose.Common.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
            Tooltip = tooltip;
        }

        public string Tooltip { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class EncryptedStringAttribute : Attribute
    {
    }
}

namespace Mongoose.Common.Settings
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurationIgnoreAttribute : Attribute
    {
    }
}

namespace SxL.Common
{
    public static class JsonExtensions
    {
        public static string ToJSON(this object item)
        {
            return new JavaScriptSerializer().Serialize(item);
        }
    }
}
