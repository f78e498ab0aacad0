/*
 * A MonoBehaviour that holds a Plane, whose overrides list of Unity objects starts empty.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ALVERIX.VketCloudSDK.Builder.Components
{
    public class HEOPlane : MonoBehaviour
    {
        public Plane plane = new Plane();

        public class Plane
        {
            public List<Object> overrides = new List<Object>();
        }
    }
}
