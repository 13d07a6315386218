// Stand-in for the maker's MDNSServices library, which announces a service by multicast DNS:
// it keeps the records and the port it is given and logs Publish and UnPublish; it sends nothing
// to the network.
using System;
using System.Collections.Generic;

namespace MDNSServices
{
    /// <summary>
    /// The service types that the maker's products announce.
    /// </summary>
    public enum mZalrevelDNSTypes
    {
        SimSW
    }

    public class mDNSPublisher
    {
        private readonly mZalrevelDNSTypes type;
        private readonly Dictionary<string, string> records = new Dictionary<string, string>();
        private int port;

        public mDNSPublisher(mZalrevelDNSTypes type, Dictionary<string, string> records, int port)
        {
            this.type = type;
            SetRecords(records);
            this.port = port;
        }

        public void Publish()
        {
            Console.WriteLine("mDNS: publish " + type + " on port " + port + " (" + records.Count + " records)");
        }

        public void UnPublish()
        {
            Console.WriteLine("mDNS: unpublish " + type);
        }

        public void SetPort(int port)
        {
            this.port = port;
        }

        public void ClearRecords()
        {
            records.Clear();
        }

        public void SetRecords(Dictionary<string, string> newRecords)
        {
            if (newRecords == null)
                return;
            foreach (KeyValuePair<string, string> record in newRecords)
                records[record.Key] = record.Value;
        }
    }
}
