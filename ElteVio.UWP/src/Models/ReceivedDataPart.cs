/*
 * Wraps one received byte chunk with its time code and reads it as text in EncodingType, which is
 * UTF-8 unless it is changed. A part counts as an error when its text contains ERROR. It counts as
 * the last part when its text contains END_OF_COMMAND. Null or empty data is neither of these.
 */
using System.Linq;
using System.Text;
using static ElteVio.UWP.StaticData.StaticServices;

namespace ElteVio.UWP.Models
{
    public sealed class ReceivedDataPart
    {
        public Encoding EncodingType { get; set; } = Encoding.UTF8;
        public ReceivedDataPart(long timeCode, byte[] data)
        {
            TimeCode = timeCode;
            Data = data;
        }
        public long TimeCode { get; set; }
        public byte[] Data { get; set; }
        public bool HasData
        {
            get
            {
                return Data != null && Data.Any();
            }
        }
        public string StringData
        {
            get
            {
                if (!HasData)
                {
                    return null;
                }

                // The bytes are decoded again on every read, so changing EncodingType affects
                // later reads.
                return EncodingType.GetString(Data);
            }
        }

        public bool HasError
        {
            get
            {
                if (!HasData)
                {
                    return false;
                }

                return StringData.Contains("ERROR");
            }
        }

        public bool IsLastPart
        {
            get
            {
                return HasData && EncodingType.GetString(Data).Contains(END_OF_COMMAND);
            }
        }
    }
}
