/*
 * Appends the connect service's exchange-code parameters to a URL. For example, host/page/ becomes
 * host/page/?params, and host/page?x=1 becomes host/page?x=1&params.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using QuareFen.MSConnect;

namespace Quarefen.Notifications
{
    internal class UrlAccountToken
    {
        internal static async Task<string> AddAccountToken(string url, IMSConnectService msConnectService)
        {
            bool hasParams = url.Contains('?');
            string accountToken = await msConnectService.GetExchangeCodeParameters();
            return hasParams ? url + "&" + accountToken : url.TrimEnd('/') + "/?" + accountToken;
        }
    }
}
