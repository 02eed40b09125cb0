using Newtonsoft.Json;

namespace Library.Model.ResizableBar
{
    public class JsonQueryBase
    {
        protected JsonQuery _query = JsonQuery.Instance;

        /// <summary>
        /// The body is a JSON string whose text is the JSON object, as at JsonQuery's parse sites.
        /// </summary>
        protected bool infoToInfoDatas<T>(string info, out T data)
        {
            data = JsonConvert.DeserializeObject<T>(JsonConvert.DeserializeObject<string>(info));
            return data != null;
        }
    }
}
