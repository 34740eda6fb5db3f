/*
 * Holds the name and value pair that HttpClient serializes to JSON as the request body.
 */
namespace SyncDataloggerTime
{
    class RequestMsg
    {
        public string Name { get; set; }
        public string Value { get; set; }

        public RequestMsg(string Name, string Value)
        {
            this.Name = Name;
            this.Value = Value;
        }
    }
}
