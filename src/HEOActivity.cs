/*
 * A MonoBehaviour that holds an Activity, whose overrides list of Unity objects starts empty.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ALVERIX.VketCloudSDK.Builder.Components
{
    public class HEOActivity : MonoBehaviour
    {
        public Activity activity = new Activity();

        public class Activity
        {
            public List<Object> overrides = new List<Object>();
        }
    }
}
