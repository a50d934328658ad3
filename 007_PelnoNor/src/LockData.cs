/*
 * Pairs a lock status with a user-name string.
 */
namespace PelnoNor;

public class LockData
{
    public LockStatus LockStatus { get; set; }
    public string LockUserName { get; set; }
}
