/*
 * Each test works under the key location the protection object reports in checked_keyLocation, and
 * Dispose deletes that tree from HKEY_CURRENT_USER. AssertRefused expects -1 twice: once with
 * nothing stored, and again after storing a product ID, a fresh serial and a wrong code. The last
 * test writes each licence value and reads it back.
 */
using System;
using log4net;
using LicenseValidator;
using Microsoft.Win32;
using VSDSupport;
using Xunit;

namespace LicenseValidator.Tests
{
    /// <summary>
    /// The tools and control checks, and the licence storage, each under the key the library names.
    /// </summary>
    public class RegistryTests : IDisposable
    {
        private readonly UnlockingCodeProtection protection = new UnlockingCodeProtection(LogManager.GetLogger(typeof(RegistryTests)));

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(protection.checked_keyLocation, false);
        }

        private void AssertRefused(Func<int> check, int productId)
        {
            Assert.Equal(-1, check());

            protection.StoreProdId(productId);
            protection.StoreSerialNumber(protection.GenerateSerialNumber());
            protection.StoreUnlockingCode("NOT-THE-CODE");
            Assert.Equal(-1, check());
        }

        [Fact]
        public void ToolsCheckRefusesNoKeyAndWrongCode()
        {
            AssertRefused(protection.CheckForToolsUnlockingCode, 0);
        }

        [Fact]
        public void ControlCheckRefusesNoKeyAndWrongCode()
        {
            AssertRefused(protection.CheckForSDControlUnlockingCode, 7);
        }

        [Fact]
        public void LicenceIsStoredAndReadBack()
        {
            // The tools check runs first, as it does in AssertRefused, before any Store call
            // writes under checked_keyLocation.
            protection.CheckForToolsUnlockingCode();
            string serial = protection.GenerateSerialNumber();
            protection.StoreProdId(2);
            protection.StoreSerialNumber(serial);
            protection.StoreUnlockingCode("CODE");
            protection.StoreExpireTime(Utilities.GetNowAsMinutes() + 60);

            // Reads happen between OpenSystemRegistry and CloseSystemRegistry, and
            // MinutesUntilExpire is called after the close.
            protection.OpenSystemRegistry(protection.checked_keyLocation);
            Assert.Equal(2, protection.ReadProdId());
            Assert.Equal(serial, protection.ReadSerialNumber());
            Assert.Equal("CODE", protection.ReadUnlockingCode());
            protection.CloseSystemRegistry();
            // Stored at now plus 60 minutes, the remainder is 60, or 59 if a minute boundary
            // passes in between.
            Assert.InRange(protection.MinutesUntilExpire(), 59, 60);

            protection.StoreExpireTime(Utilities.GetNowAsMinutes() - 60);
            // An expire time in the past gives 0, not a negative count.
            Assert.Equal(0, protection.MinutesUntilExpire());
        }
    }
}
