/*
 * There are two action kinds, and Create is the default zero value.
 */
namespace ElteVio.UWP.Models
{
    public enum ReqiuredActionType
    {
        Create,
        Remove
    }
}
