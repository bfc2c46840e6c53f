/*
 * Game-side subclass that inherits all threaded bridge behavior unchanged.
 */
using ALRALOR;

public class GameNetSDKBridge : ThreadNetSDKBridge
{
    public GameNetSDKBridge()
    {
    }
}
