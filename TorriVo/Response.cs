/*
 * Plain data holders for device replies: Response holds a result flag that starts false, IDs and a
 * return code; MeasurementResponse holds the four response bytes; AckParent holds two codes and a
 * count.
 */
namespace TorriVo
{
    public class Response
    {
        public bool Result { get; set; } = false;
        public byte ID { get; set; }
        public byte ResponseID{ get; set;}
        public byte RetCode;
    }
    class MeasurementResponse
    {
        public byte Response { get; set; }
        public byte ResponseID { get; set; }
        public byte NextEnterRemote { get; set; }
        public byte NextStop { get; set; }
    }

    class AckParent
    {
        public byte code1 { get; set; }
        public byte code2 { get; set; }
        public int nAck { get; set; }
    }  
}
