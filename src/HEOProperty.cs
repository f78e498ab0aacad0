using System.Collections.Generic;
using UnityEngine;

namespace ALVERIX.VketCloudSDK.Builder.Components
{
    /// <summary>Properties of the field on the same object, which the build puts into its item.</summary>
    public class HEOProperty : MonoBehaviour
    {
        public Dictionary<string, string> properties = new Dictionary<string, string>();

        public void SetProperty()
        {
            var field = GetComponent<HEOField>();
            if (field == null)
            {
                return;
            }
            foreach (var property in properties)
            {
                field.field.properties[property.Key] = property.Value;
            }
        }
    }
}
