/*
 * Picks the Yunji API client implementation from a version option that is read once from the
 * retail order process settings.
 */
using Torvoza.Core;
using Torvoza.Kingshop.Api.Interface;
using Torvoza.Kingshop.Dal;

namespace Torvoza.Kingshop.Api.Yunji
{
    public static class ApiFactory
    {
        public static IApiClient CreateApiClient(ApiInfo apiInfo)
        {
            // Only version 0 selects ApiClient; any other value selects ApiClient_V3.
            if (yunjiVersion == 0)
                return new ApiClient(apiInfo);
            else
                return new ApiClient_V3(apiInfo);
        }

        /// <summary>
        /// Static readonly, so the option is read once and later changes are not seen.
        /// </summary>
        static readonly int yunjiVersion = ConvertService.ConvertToInt(new KS2_RetailOrderProcess().GetOptionByName("KS_YunjiApiVersion"));

    }
}
