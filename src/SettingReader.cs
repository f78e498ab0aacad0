/*
 * Fills properties of VketCloudSetting parts from JSON by reflection. SetVketCloudSetting takes
 * the "camera" and "avatar" objects, and ReadJsonableProperty copies into each public property
 * marked JsonableProperty the JSON value stored under its key.
 */
using UnityEngine;

using Newtonsoft.Json.Linq;

using ALVERIX.VketCloudSDK.Builder.Components;
using ALVERIX.VketCloudSDK.Builder;
using System.Reflection;

namespace ALVERIX.VketCloudSDK.Pipeline
{
    public static class SettingReader
    {
        public static void ReadJsonableProperty<T>(ref T refObject,JObject json)
        {
            var type = refObject.GetType();
            PropertyInfo[] properties = type.GetProperties();

            foreach (var property in properties)
            {
                var attr = property.GetCustomAttribute<JsonableProperty>();
                if (attr is null)
                {
                    continue;
                }

                // The key is the attribute's value, or the lowercased property name when that is
                // empty; a property named MoveSpeed would read "movespeed".
                string name = attr.Value;
                if (string.IsNullOrEmpty(name))
                {
                    name = property.Name.ToLower();
                }

                // A missing "camera" or "avatar" section makes the "as" cast give null, which
                // reads as a section with every key missing.
                if (json?[name]==null)
                {
                    continue;
                }
                // Properties without a matching key keep their current values; ToObject converts
                // the token to the property's type and throws if it cannot.
                var result = json[name].ToObject(property.PropertyType);
                property.SetValue(refObject, result);
            }
        }

        public static void SetVketCloudSetting(ref VketCloudSetting setting, JObject json)
        {
            var cameraJson = json["camera"] as JObject;
            ReadJsonableProperty(ref setting.WorldCameraSetting, cameraJson);

            var avatarJson = json["avatar"] as JObject;
            ReadJsonableProperty(ref setting.AvatarFieldSetting, avatarJson);

            
        }
    }
}
