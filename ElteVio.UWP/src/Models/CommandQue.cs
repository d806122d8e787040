/*
 * These are the states a command passes through and the kinds of command; FormatData's explicit 5
 * matches its position.
 */
namespace ElteVio.UWP.Models
{
    public enum CommandState
    {
        None,
        Proccessing,
        Success,
        Finished,
        Failed
    }

    public enum CommandType
    {
        None,
        GetConfirmedMemList,
        GetMemDataList,
        GetMemDataAll,
        SendChangesQueue,
        FormatData = 5
    }
}
