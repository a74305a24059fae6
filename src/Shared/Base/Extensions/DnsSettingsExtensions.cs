/*
 * Turns a controller's DNS settings contract into a tuple of servers, search domains and the
 * pass-all flag.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Base.Extensions;

public static class DnsSettingsExtensions
{
    public static (List<string> DnsServers, List<string> DnsSearchDomains, bool PassAllDns) ToDomainsExt(this DnsSettingsContract settings)
    {
        return (settings.Servers, settings.SearchDomains, settings.PassAllDns);
    }
}
