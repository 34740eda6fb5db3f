/*
 * Holds one tc_transaction row read by GetQuery.GetVehicleList, which Program uses to name and
 * fetch an image.
 */
namespace SyncDataloggerTime
{
    public class VehicleInfo
    {
        public int AUTO_ID { get; set; }
        public string TRANS_MIX_IMG_LINK { get; set; }
        public string TRANS_VEH_NUMBER { get; set; }
    }
}
