/*
 * Converts values and lists to JSON strings and back with Nancy's JavaScriptSerializer, building a
 * new serializer on each call so calls share no serializer state.
 */
using System.Collections.Generic;
using Nancy.Json;

namespace ElteVio.UWP.Helpers
{
    public static class JsonHelper
    {
        public static string AsJsonList<T>(List<T> list)
        {
            return new JavaScriptSerializer().Serialize(list);
        }

        public static string AsJson<T>(T value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }

        /// <summary>
        /// The list counterpart of AsObject, deserializing a JSON array into a List of T.
        /// </summary>
        public static List<T> AsObjectList<T>(string json)
        {
            return new JavaScriptSerializer().Deserialize<List<T>>(json);
        }
        public static T AsObject<T>(string json)
        {
            return new JavaScriptSerializer().Deserialize<T>(json);
        }
    }
}
