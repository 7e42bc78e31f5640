/*
 * Lets JsonUtility handle lists, which it cannot serialize as a top-level JSON array, by wrapping
 * them in an object with an items field. It also offers a parse that returns null instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JalriTor.Highlights.Remote
{
    public static class JsonHelper
    {
        /// <summary>
        /// The JSON must have the shape {"items":[...]}, because items is the field both methods
        /// write and read.
        /// </summary>
        [Serializable]
        private class Wrapper<T>
        {
            public List<T> items;
        }

        public static string ToJson<T>(List<T> list, bool prettyPrint = false)
        {
            Wrapper<T> wrapper = new Wrapper<T>
            {
                items = list
            };

            return JsonUtility.ToJson(wrapper, prettyPrint);
        }

        public static List<T> FromJsonList<T>(string json)
        {
            Wrapper<T> wrapper = JsonUtility.FromJson<Wrapper<T>>(json);
            // A missing or null items field yields an empty list, so callers never receive null.
            if (wrapper == null || wrapper.items == null)
            {
                return new List<T>();
            }

            return wrapper.items;
        }

        /// <summary>
        /// Text that is not valid JSON yields null, where JsonUtility.FromJson throws.
        /// </summary>
        public static T FromJsonOrNull<T>(string json) where T : class
        {
            try
            {
                return JsonUtility.FromJson<T>(json);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
