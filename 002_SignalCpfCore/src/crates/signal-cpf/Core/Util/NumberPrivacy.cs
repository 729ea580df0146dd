/*
 * Forces number sharing off whenever the number is not discoverable; discoverability passes
 * through unchanged.
 */
namespace SignalCpf.Core.Util;

public static class NumberPrivacy
{
    public static (bool ShareMobileNumber, bool DiscoverableByNumber) Coerce(
        bool share,
        bool discoverable)
    {
        if (!discoverable)
        {
            share = false;
        }

        return (share, discoverable);
    }
}
