using parkMonitor.entity;
using System.Text;
using Newtonsoft.Json;

namespace parkMonitor.Tools
{
    public class JsonByByteToObjectTools
    {
        public static byte[] ObjToJsonByte(AbstractMessage message)
        {
            string json = JsonConvert.SerializeObject(message);
            return Encoding.UTF8.GetBytes(json);
        }

        /// <summary>
        /// Only the bytes before the first 0 are parsed. JsonConvert returns null for empty or
        /// "null" text.
        /// </summary>
        public static T JsonByteToObj<T>(byte[] bstr) where T : class
        {
            int k = 0;
            for (; k < bstr.Length; k++)
            {
                if (bstr[k] == 0)
                {
                    break;
                }
            }
            return JsonConvert.DeserializeObject<T>(new UTF8Encoding().GetString(bstr, 0, k));
        }
    }
}
