/*
 * Checks that GenerateUnlockingCode gives the same result for the same serial and installation ID
 * and changes when either one changes. It also checks that two serials differ. The assembly
 * attribute runs these tests one at a time.
 */
using log4net;
using LicenseValidator;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LicenseValidator.Tests
{
    public class CodeTests
    {
        [Fact]
        public void CodeFollowsSerialNumberAndInstallationID()
        {
            UnlockingCodeProtection protection = new UnlockingCodeProtection(LogManager.GetLogger(typeof(CodeTests)));
            string serial = protection.GenerateSerialNumber();
            string otherSerial = protection.GenerateSerialNumber();
            string code = protection.GenerateUnlockingCode(serial, "1234567890");

            Assert.NotEqual(serial, otherSerial);
            Assert.Equal(code, protection.GenerateUnlockingCode(serial, "1234567890"));
            // Dashes and letter case in the serial must not change the code.
            Assert.Equal(code, protection.GenerateUnlockingCode(serial.Replace("-", "").ToUpperInvariant(), "1234567890"));
            Assert.NotEqual(code, protection.GenerateUnlockingCode(otherSerial, "1234567890"));
            Assert.NotEqual(code, protection.GenerateUnlockingCode(serial, "1234567891"));
        }
    }
}
