/*
 * Single-member enum: SYNC is 1, so a default zero value has no name.
 */
namespace Dordetia.Common
{
    public enum ProcessingAtAppStrat : int
    {
        SYNC = 1
    }
}
