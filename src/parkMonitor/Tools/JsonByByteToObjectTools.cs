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
        /// The type parameter is named AbstractMessage and hides the entity type of that name in
        /// this method. Only the bytes before the first 0 are parsed. JsonConvert returns null for
        /// empty or "null" text.
        /// </summary>
        public static AbstractMessage JsonByteToObj<AbstractMessage>(byte[] bstr) where AbstractMessage : class
        {
            int k = 0;
            for (; k < bstr.Length; k++)
            {
                if (bstr[k] == 0)
                {
                    break;
                }
            }
            return JsonConvert.DeserializeObject<AbstractMessage>(new UTF8Encoding().GetString(bstr, 0, k));
        }
    }
}
