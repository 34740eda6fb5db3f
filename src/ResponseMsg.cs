/*
 * Receives the JSON reply parsed by HttpClient.GetPlateInfo. Properties are matched to reply
 * fields by name, and any field missing from the reply keeps its default of null or 0.
 */
namespace SyncDataloggerTime
{
    public class ResponseMsg
    {
        public string Plate { get; set; }
        public string ImgUrl { get; set; }
        public string PlateUrl { get; set; }
        public double Predict { get; set; }
        public double Xmin { get; set; }
        public double Xmax { get; set; }
        public double Ymin { get; set; }
        public double Ymax { get; set; }
        public int DetectTime { get; set; }
    }
}
