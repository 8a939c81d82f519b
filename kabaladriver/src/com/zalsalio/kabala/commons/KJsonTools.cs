/*
 * Static conversions between JSON text and dictionaries, string arrays, nested arrays and typed
 * objects, built on Newtonsoft.Json. The parse helpers return null for null or empty input, or
 * default(T) in JsonToObject, and the array writers return "" for null or empty arrays.
 * Json2Arrays and Json2ArrayObjs split an outer array and pass each element's text to Json2Array
 * or Json2ArrayObj.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;

namespace com.zalsalio.kabala.commons
{
    public class KJsonTools
    {
        /**@desc 将map转换成json*/
        public static string Map2Json(Dictionary<string, object> map)
        {
            return JsonConvert.SerializeObject(map);
        }

        /**@desc 将Json转换成map字符串*/
        public static Dictionary<string, object> Json2Map(string json)
        {
            if (json == null || json.Length == 0)
            {
                return null;
            }
            Dictionary<string, object> ret = new Dictionary<string, object>();
            // JSON that isn't an object, such as an array, makes Parse throw; values are stored as
            // JToken objects, not plain strings or numbers.
            JObject jo = JObject.Parse(json);
            var e = jo.Properties().GetEnumerator();
            while (e.MoveNext())
            {
                JProperty jp = e.Current;
                ret.Add(jp.Name, jp.Value);
            }
            return ret;
        }
        /**@desc 将Json转换成map字符串*/
        public static Dictionary<string, string> Json2StringMap(string json)
        {
            if (json == null || json.Length == 0)
            {
                return null;
            }
            Dictionary<string, string> ret = new Dictionary<string, string>();
            JObject jo = JObject.Parse(json);
            var e = jo.Properties().GetEnumerator();
            while (e.MoveNext())
            {
                JProperty jp = e.Current;
                // JValue.ToString gives raw text, so {"a":"x","b":true,"c":{"d":1}} maps to "x",
                // "True" and the indented JSON of c.
                ret.Add(jp.Name, jp.Value.ToString());
            }
            return ret;
        }

        public static object parseJSON(string json)
        {
            // Objects and arrays come back as JObject and JArray, and scalars as CLR values such
            // as long or string.
            return JsonConvert.DeserializeObject<object>(json);
        }

        /**@desc 将json转换成数组*/
        public static string[] Json2Array(string json)
        {
            if (json == null || json.Length == 0)
            {
                return null;
            }
            JArray ja = null;
            ja = JArray.Parse(json);
            // Values flattens one level: scalars are kept and nested arrays yield their items, so
            // ["a",1,[2,3]] gives "a", "1", "2", "3".
            var jres = ja.Children().Values();
            System.Collections.ArrayList al = new System.Collections.ArrayList();
            foreach (var jv in jres)
            {
                al.Add(jv.ToString());
            }
            return (string[])(al.ToArray(typeof(string)));
        }

        /**@desc 将数组转换成json*/
        public static string Array2Json(string[] arrays)
        {
            if (arrays == null || arrays.Length == 0)
            {
                // Empty input gives "" rather than "[]", and the output is indented.
                return "";
            }
            JArray ja = new JArray(arrays);
            return ja.ToString();
        }

        /**@desc 将数组转换成json*/
        public static string Arrays2Json(string[][] arrays)
        {
            if (arrays == null || arrays.Length == 0)
            {
                return "";
            }
            JArray ja = new JArray();
            foreach (string[] s in arrays)
            {
                // Each inner array is added as a JSON string holding its indented text, not as a
                // nested array; an empty inner array becomes "".
                ja.Add(Array2Json(s));
            }
            return ja.ToString();
        }

        /**@desc 将Json数组字符串转换成数组*/
        public static string[][] Json2Arrays(string json)
        {
            if (json == null || json.Length == 0)
            {
                return null;
            }
            JArray ja = JArray.Parse(json);
            string[][] ss = new string[ja.Count][];
            int i = 0;
            foreach (JToken j in ja)
            {
                // Handles both shapes: a string element holding array text, as Arrays2Json writes,
                // or a real nested array. An element that is "" gives a null row.
                ss[i] = Json2Array(j.ToString());
                i++;
            }
            return ss;
        }

        /**@desc 将Json数组字符串转换成数组*/
        public static T[] Json2ArrayObj<T>(string json, Type type)
        {
            if (json == null || json.Length == 0)
            {
                return null;
            }
            JArray ja = JArray.Parse(json);
            var jres = ja.Children().Values();

            System.Collections.ArrayList al = new System.Collections.ArrayList();
            foreach (var jv in jres)
            {
                // Items are converted through JValue's IConvertible, so type must be a simple type
                // such as int or string, and T must match type for the final cast.
                al.Add(Convert.ChangeType(jv, type));
            }
            return (T[])(al.ToArray(type));
        }

        /**@desc 将Json数组字符串转换成数组*/
        public static T[][] Json2ArrayObjs<T>(string json, Type type)
        {
            if (json == null || json.Length == 0)
            {
                return null;
            }
            JArray ja = JArray.Parse(json);
            T[][] ss = new T[ja.Count][];
            int i = 0;
            foreach (JToken j in ja)
            {
                ss[i] = Json2ArrayObj<T>(j.ToString(), type);
                i++;
            }
            return ss;
        }

        /**@desc 将Json转换成Bean*/
        public static T JsonToObject<T>(string jsonString)
        {
            if (jsonString == null || jsonString.Length <= 0)
            {
                // default(T) is null for classes and 0 for numbers.
                return default(T);
            }
            try
            {

                return JsonConvert.DeserializeObject<T>(jsonString);
            }
            catch (Exception e)
            {
                KLogs.error(e, jsonString);
                // The failing text is logged before the exception is rethrown.
                throw e;
            }
        }
        /**@desc 将Map转换成Bean*/
        public static T MapToObject<T>(Dictionary<string, object> dic, Type type)
        {
            // The map is serialized and parsed again, so its keys must match the target type's
            // JSON property names.
            return (T)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(dic), type);
        }
        /// <summary>
        /// 扩展的字典取KV方法
        /// </summary>
        /// <param name="dic"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static String getValue(Dictionary<string, object> dic, string key)
        {
            if (dic == null || !dic.ContainsKey(key))
            {
                // "" for a null map, a missing key or a null value.
                return "";
            }
            object value = dic[key];
            if (value == null)
            {
                return "";
            }
            return value.ToString();
        }








        /**@desc 将Bean转换成Json*/
        public static string ObjectToJson(object obj)
        {
            try
            {
                return JsonConvert.SerializeObject(obj);
            }
            catch (Exception e)
            {
                // Serialization errors, such as a self-referencing loop, are logged with the
                // object and give "".
                KLogs.error(e, obj);
                return "";
            }

        }



    }

}
