/*
 * Posts a name and value as a JSON body to a URL and parses the JSON reply into a ResponseMsg. Any
 * network or parsing failure is swallowed and gives null, so callers must check the result for
 * null.
 */
using System;
using System.Net;
using Newtonsoft.Json;

namespace SyncDataloggerTime
{
    class HttpClient
    {
        public static ResponseMsg GetPlateInfo(string url, string name, string value)
        {
            ResponseMsg result = null;

            try
            {
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";

                    RequestMsg msg = new RequestMsg(name, value);
                    string SendMsgStr = JsonConvert.SerializeObject(msg);

                    var response = client.UploadString(url, SendMsgStr);

                    result = JsonConvert.DeserializeObject<ResponseMsg>(response);
                }
            }
            catch (Exception)
            {
            }

            return result;
        }
    }
}
