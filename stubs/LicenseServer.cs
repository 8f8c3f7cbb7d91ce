// Stand-in for the licence server, which can't be had here: it refuses every checkout.
using Selmevex.Core.Framework;

namespace Selmevex.Core.License
{
    internal static class LicenseServer
    {
        /// <summary>
        /// Returns the bits granted for the product; this stand-in always refuses, with none.
        /// </summary>
        internal static int Checkout(ApplicationMode product, bool borrowLicense)
        {
            return 0;
        }
    }
}
