using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ALVERIX.VketCloudSDK.Core
{
    public static class InterfaceFinder
    {
        /// <summary>The active components of the scene that implement T.</summary>
        public static List<Component> FindObjectsWithInterface<T>()
        {
            return Object.FindObjectsOfType<Component>().Where(c => c is T).ToList();
        }
    }
}
