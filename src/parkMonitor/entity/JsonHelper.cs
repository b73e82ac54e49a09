/*
 * Thin static wrappers over Json.NET: SerializeObject turns any object into a JSON string, and the
 * three deserialize methods read JSON back into a reference type, a List of it, or the shape of an
 * example anonymous object. Each deserialize call builds a default JsonSerializer, so no settings
 * or converters carry over between calls.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace parkMonitor.entity
{
    /// <summary>
    /// Json操作类。
    /// 
    /// Json的序列化和反序列化操作，依赖于Json.NET程序集。Json.NET开源地址：https://github.com/JamesNK/Newtonsoft.Json
    /// </summary>
    public class JsonHelper
    {
        /// <summary>
        /// 将对象序列化为JSON格式。
        /// </summary>
        /// <param name="o">Json.NET经测试可序列化任何对象，不要求被序列化的对象类型必须使用SerializableAttribute标记为可序列化。</param>
        /// <returns></returns>
        public static string SerializeObject(Object o)
        {
            return JsonConvert.SerializeObject(o);
        }

        /// <summary>
        /// 将JSON数据反序列化为指定类型的对象。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="json">将JSON数据反序列化为指定类型的对象</param>
        /// <returns></returns>
        public static T DeserializeJsonToObject<T>(string json) where T : class
        {
            JsonSerializer serializer = new JsonSerializer();
            StringReader sr = new StringReader(json);
            // Malformed JSON or JSON that cannot fit T throws a Json.NET exception here rather
            // than returning null.
            Object o = serializer.Deserialize(new JsonTextReader(sr), typeof(T));
            // Deserialize was asked for T, so the cast only yields null when the JSON itself is
            // null.
            T t = o as T;
            return t;
        }

        /// <summary>
        /// 将JSON数据反序列化为List集合。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="json">List&lt;T&gt;的实例</param>
        /// <returns></returns>
        public static List<T> DeserializeJsonToList<T>(string json) where T : class
        {
            JsonSerializer serializer = new JsonSerializer();
            StringReader sr = new StringReader(json);
            // A JSON array fills the list in order; JSON null gives a null list, not an empty one.
            Object o = serializer.Deserialize(new JsonTextReader(sr), typeof(List<T>));
            List<T> list = o as List<T>;
            return list;
        }

        /// <summary>
        /// 解决匿名对象转换的问题
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="json"></param>
        /// <param name="anonymousTypeObject"></param>
        /// <returns></returns>
        public static T DeserializeAnonymousType<T>(string json, T anonymousTypeObject)
        {
            // Only the type of anonymousTypeObject is used; its values are ignored, e.g. new { id
            // = 0 } with {"id":5} returns id 5.
            T t = JsonConvert.DeserializeAnonymousType(json, anonymousTypeObject);
            return t;
        }
    }
}
