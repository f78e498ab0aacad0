using System;

namespace ALVERIX.VketCloudSDK.Builder.Components
{
    /// <summary>
    /// Marks a property that goes into the scene JSON (or is read from a settings JSON). Value is the
    /// key; without one the callers derive the key from the property name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class JsonableProperty : Attribute
    {
        public string Value { get; }

        public JsonableProperty()
        {
        }

        public JsonableProperty(string value)
        {
            Value = value;
        }
    }
}
