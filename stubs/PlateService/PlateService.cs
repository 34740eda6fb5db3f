// Stand-in for the plate-recognition service that HttpClient.GetPlateInfo posts to, which no registry
// serves. The tests serve Answer over HTTP on a loopback port. It recognises nothing: it reads the
// posted {Name, Value}, decodes Value as the base64 image that Utils.GetImageContent gives, and answers
// a ResponseMsg whose plate is Name, whose box is the whole image and whose DetectTime is the
// milliseconds that the answer took.
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace SyncDataloggerTime.Stubs
{
    static class PlateService
    {
        public static byte[] Answer(HttpListenerRequest request)
        {
            var watch = Stopwatch.StartNew();
            RequestMsg msg;
            using (var reader = new StreamReader(request.InputStream))
            {
                msg = JsonConvert.DeserializeObject<RequestMsg>(reader.ReadToEnd());
            }
            var reply = new ResponseMsg() { Plate = msg.Name };
            using (var image = Image.FromStream(new MemoryStream(System.Convert.FromBase64String(msg.Value))))
            {
                reply.Xmax = image.Width;
                reply.Ymax = image.Height;
            }
            reply.DetectTime = (int)watch.ElapsedMilliseconds;
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
        }
    }
}
