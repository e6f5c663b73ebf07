using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace _3uWebServices
{
    /// <summary>
    /// Json 转换
    /// </summary>
    public class JsonHelper
    {
        public static string ToJson(DataTable dt)
        {
            return JsonConvert.SerializeObject(dt);
        }

        public static string ToJson(DataSet ds)
        {
            return JsonConvert.SerializeObject(ds);
        }

        public static JArray ToJArray(string json)
        {
            return JArray.Parse(json);
        }
    }
}
