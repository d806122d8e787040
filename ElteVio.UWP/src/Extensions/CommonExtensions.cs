using Serilog;
using System;
using System.Linq;

namespace ElteVio.UWP.Extensions
{
    public static class CommonExtensions
    {
        public static void TraceLog(this ILogger logger, string message)
        {
#if DEBUG
            logger.Information(message);
#endif
        }

        public static string ToFixedString(this string value, int length, char appendChar = ' ')
        {
            int rawLength = value.Length;
            int subLength = (length == rawLength) ? 0 : length - rawLength;
            if (subLength != 0)
            {
                if (subLength > 0)
                {
                    var gapChars = new string(appendChar, subLength);
                    return value + gapChars;
                }
                else
                {
                    /// 길이를 줄일건데..
                    var tempValue = new string(value.ToCharArray().Reverse().ToArray());
                    var substrigned = tempValue.Substring(subLength * -1, value.Length - (subLength * -1));
                    return new string(substrigned.ToCharArray().Reverse().ToArray());
                }
            }
            else
            {
                return value;
            }
        }
    }
}
