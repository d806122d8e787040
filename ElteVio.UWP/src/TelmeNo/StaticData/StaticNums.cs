/*
 * Two whole-number limits, named in seconds, kept as shared static fields that any code may
 * reassign.
 */
namespace TelmeNo.StaticData
{
    public sealed class StaticNums
    {
        public static int MaxSecondsScan = 30;
        public static int MaxSecondsPair = 10;
    }
}
