using System;
using Selmevex.Core.Framework;
using Selmevex.Core.License;

namespace Selmevex.Core.Framework
{
    /// <summary>
    /// The product that a process runs as; the licence checkout asks for this product.
    /// </summary>
    public enum ApplicationMode
    {
        DesktopApplicationMode,
        ServerApplicationMode,
    }
}

namespace Selmevex.Core.Framework.Licensing
{
    public interface ILicensedComponent
    {
        int Bit { get; }
        bool IsLicensed();
    }

    public static class CoreLicenseManager
    {
        /// <summary>
        /// True when this machine's licence holds every one of the given bits.
        /// </summary>
        public static bool AreBitsEnabled(int bits)
        {
            return (MachineLicenseInfo.Instance.LicensedBits & bits) == bits;
        }
    }
}

namespace Selmevex.Core.License
{
    /// <summary>
    /// The licence state of this machine: the product asked for and the bits a checkout granted.
    /// </summary>
    public class MachineLicenseInfo
    {
        public static MachineLicenseInfo Instance { get; } = new MachineLicenseInfo();

        internal ApplicationMode ProductMode { get; private set; } = ApplicationMode.DesktopApplicationMode;

        /// <summary>
        /// Only a granted checkout fills these.
        /// </summary>
        internal int LicensedBits { get; set; }

        public void UpdateProductFactory(ApplicationMode mode)
        {
            ProductMode = mode;
        }
    }

    public class LicenseManager : IDisposable
    {
        private readonly MachineLicenseInfo licenseInfo;

        public LicenseManager(MachineLicenseInfo licenseInfo)
        {
            this.licenseInfo = licenseInfo;
        }

        /// <summary>
        /// Asks the licence server for the product's licence, unless its bits are already held;
        /// throws when the server refuses.
        /// </summary>
        public void TryCheckoutAppLicense(bool borrowLicense)
        {
            if (licenseInfo.LicensedBits != 0)
                return;

            int grantedBits = LicenseServer.Checkout(licenseInfo.ProductMode, borrowLicense);
            if (grantedBits == 0)
                throw new InvalidOperationException("The licence server refused the checkout.");
            licenseInfo.LicensedBits = grantedBits;
        }

        public void Dispose()
        {
            // Nothing is held open between calls; the granted bits stay for the process.
        }
    }
}
