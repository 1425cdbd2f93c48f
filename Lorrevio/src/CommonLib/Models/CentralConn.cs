/*
 * Connection kinds for a central; SIZE equals the count of members declared before it.
 */
namespace CommonLib.Models
{
    public enum CentralConn
    {
        CLIENT_1,
        CLIENT_2,
        GPRS,
        XAMEIRO,
        INVALID,
        SIZE
    }
}
