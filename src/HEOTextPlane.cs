/*
 * A MonoBehaviour that holds a TextPlane, whose overrides list of Unity objects starts empty.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ALVERIX.VketCloudSDK.Builder.Components
{
    public class HEOTextPlane : MonoBehaviour
    {
        public TextPlane textPlane = new TextPlane();

        public class TextPlane
        {
            public List<Object> overrides = new List<Object>();
        }
    }
}
