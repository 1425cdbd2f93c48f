/*
 * Names the states a semaphore can report, including timeout and acknowledgement waiting.
 */
namespace CommonLib.utils
{
    public enum SemaphoreStatus
    {
        FREE,
        EVENT,
        KEEP_ALIVE,
        TIMEOUT,
        ONGOING,
        WAITING_ACK
    }
}
