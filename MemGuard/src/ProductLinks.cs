/*
 * Picks the exchange link: a registration link carrying the referral code when a non-empty code is
 * given, otherwise the plain exchange page.
 */
namespace CynoRen.MemGuard
{
    internal static class ProductLinks
    {
        public const string Exchange = "https://cynoren.example/exchange/market.html";
        public const string App = "https://cynoren.example/download";

        internal static string ExchangeFor(string code)
        {
            if (!string.IsNullOrEmpty(code))
                return "https://cynoren.example/register?ref=" + code;
            return Exchange;
        }
    }
}
