/*
 * Delegate type for handlers that take one IPConfiguration and return nothing.
 */
namespace IPChanger
{
    public delegate void NetConfigErrorEventHandler(IPConfiguration ipConfig);
}
