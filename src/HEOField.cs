/*
 * Marks an object as a field whose Item, tagged JsonableProperty, is the Field record written to
 * the scene JSON. SetFilePath and SetLatestInfo both fill that record from the object's name, so
 * the object must be named first: an object named Stage gets the name Stage and the file name
 * Field/Stage.heo.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace ALVERIX.VketCloudSDK.Builder.Components
{
    /// <summary>A field: the model made of this object's subtree, written to data/Field/&lt;name&gt;.heo.</summary>
    public class HEOField : MonoBehaviour, IExportable, IItem
    {
        public Field field = new Field();

        /// <summary>
        /// IItem only asks for a getter; the setter lets callers change the priority.
        /// </summary>
        public int Priority { get; set; }

        [JsonableProperty]
        public Field Item => this.field;

        public void SetFilePath(bool isUpload)
        {
            field.filename = "Field/" + name + ".heo";
        }

        public void SetLatestInfo(bool isUpload)
        {
            field.name = name;
        }

        /// <summary>The field's item in the scene JSON.</summary>
        public class Field
        {
            public string type = "field";
            public string name;
            public string filename;
            public Dictionary<string, string> properties = new Dictionary<string, string>();
            /// <summary>
            /// Overrides stay out of the field's JSON item.
            /// </summary>
            [JsonIgnore] public List<Object> overrides = new List<Object>();
        }
    }
}
