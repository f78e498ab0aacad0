/*
 * A MonoBehaviour that holds an AudioData, whose overrides list of Unity objects starts empty.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ALVERIX.VketCloudSDK.Builder.Components
{
    public class HEOAudio : MonoBehaviour
    {
        public AudioData Audio = new AudioData();

        public class AudioData
        {
            public List<Object> overrides = new List<Object>();
        }
    }
}
