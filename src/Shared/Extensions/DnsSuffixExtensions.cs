using Shared.Debug;

namespace Shared.Extensions;

public static class DnsSuffixExtensions
{
    /// <summary>
    /// The trusted-network check: true when the trusted suffix is one of the adapters' DNS
    /// suffixes, compared without case and trailing dot. No trusted suffix gives false.
    /// </summary>
    public static bool ContainsMatchingDnsSuffix(this IEnumerable<string> dnsSuffixes, string? trustedDnsSuffix, bool logWhatYouFind)
    {
        var suffixes = dnsSuffixes.ToList();
        if (logWhatYouFind)
        {
            Log.Info($"DNS suffixes found: {suffixes.ToQuotedArrayString()}");
        }

        return !string.IsNullOrEmpty(trustedDnsSuffix) &&
               suffixes.Exists(suffix => string.Equals(suffix.TrimEnd('.'), trustedDnsSuffix.TrimEnd('.'), StringComparison.OrdinalIgnoreCase));
    }
}
