// Stand-in for the SmartConnector host's common types and setting attributes.
using System;

namespace Mongoose.Common
{
    /// <summary>
    /// A prompt a processor hands back to the host.
    /// </summary>
    public class Prompt
    {
    }

    /// <summary>
    /// Category of a log line.
    /// </summary>
    public enum LogCategory
    {
        Processor
    }
}

namespace Mongoose.Common.Attributes
{
    /// <summary>
    /// Help text the host shows for a setting.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    /// <summary>
    /// Marks a setting the host stores encrypted.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class EncryptedStringAttribute : Attribute
    {
    }

    /// <summary>
    /// Name and description under which the host lists a processor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigurationDefaultsAttribute : Attribute
    {
        public ConfigurationDefaultsAttribute(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; }

        public string Description { get; }
    }
}
