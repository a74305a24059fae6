/*
 * Builds log prefixes that name the calling member, which CallerMemberName fills in;
 * "Vpn".CreateCallerLog("up") called from Connect gives "Vpn.Connect: up".
 */
using System.Runtime.CompilerServices;

namespace Shared.Extensions;

public static class LogExtensions
{
    public static string CreateCallerLog(this string debugName, string message, [CallerMemberName] string caller = "")
    {
        return $"{debugName}.{caller}: {message}";
    }

    public static string CreateCallerLog(this object source, string debugName, string message, [CallerMemberName] string caller = "")
    {
        return $"{source.GetType().Name}({debugName}).{caller}: {message}";
    }
}
