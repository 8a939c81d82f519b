/*
 * JSON helpers built on Newtonsoft.Json for the server's response envelope. Json2Map turns a
 * top-level object into a dictionary, and toDataString and toData read its code, data, errtip and
 * message fields. A code of 0 means success and returns the data field, either as text or
 * deserialized into T; any other code, including a missing one, throws.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace kabala.sdk
{
    public static class ResponseJSON
    {

        public static string Map2Json(Dictionary<string, object> map)
        {
            return JsonConvert.SerializeObject(map);
        }

        public static Dictionary<string, object> Json2Map(string json)
        {
            // Null or empty input returns null instead of an empty map.
            if (json == null || json.Length == 0) return null;
            Dictionary<string, object> map = new Dictionary<string, object>();

            JObject jObject = JObject.Parse(json);
            IEnumerator<JProperty> iterator = jObject.Properties().GetEnumerator();
            while (iterator.MoveNext())
            {
                JProperty jProperty = iterator.Current;
                // The map values are the JToken objects from the parse, not plain strings or
                // numbers, so callers convert them with ToString or further parsing.
                map.Add(jProperty.Name, jProperty.Value);
            }
            return map;
        }

        public static string toDataString(string json)
        {
            Dictionary<string, object> map = Json2Map(json);
            string data = "";
            

            if (map.ContainsKey("data"))
            {
                // For a nested object or array this gives its JSON text; for a JSON string it
                // gives the raw value without quotes.
                data = map["data"].ToString();
            }

            // A missing code stays at -1, which counts as failure below.
            int code = -1;
            if (map.ContainsKey("code"))
            {
                code = int.Parse(map["code"].ToString());
            } 

            if (code != 0)
            {
                String errtip = "";
                if(map.ContainsKey("errtip"))
                {
                    errtip = map["errtip"].ToString();
                } else
                {
                    if(map.ContainsKey("message"))
                    {
                        errtip = map["message"].ToString();
                    }
                    
                }
                // Example: {"code":5} with no errtip and no message throws "Http
                // failed[ErrCode=5]".
                if (errtip == null || errtip.Length <= 0)
                {
                    errtip = "Http failed";
                }
                throw new Exception(errtip + "[ErrCode=" + code + "]");
            }
            return data;
        }

        public static T toData<T>(string json)
        {
            Dictionary<string, object> map = Json2Map(json);
            string data = "";


            if (map.ContainsKey("data"))
            {
                data = map["data"].ToString();
            }

            int code = -1;
            if (map.ContainsKey("code"))
            {
                code = int.Parse(map["code"].ToString());
            }

            if (code != 0)
            {
                String errtip = "";
                if (map.ContainsKey("errtip"))
                {
                    errtip = map["errtip"].ToString();
                }
                else
                {
                    if (map.ContainsKey("message"))
                    {
                        errtip = map["message"].ToString();
                    }

                }
                
                // Here the message prefers a non-empty data field over errtip; for example,
                // {"code":3,"errtip":"bad"} gives "[Code=3]bad".
                throw new Exception("[Code=" + code + "]" + (data!=null&&data.Length>0?data:errtip));
            }

            if (data == null) return default(T);
            try
            {
                // Data that cannot be deserialized into T returns default(T) instead of throwing.
                return JsonConvert.DeserializeObject<T>(data);
            }
            catch(Exception e)
            {
                return default(T);
            }
        }

    }
}
