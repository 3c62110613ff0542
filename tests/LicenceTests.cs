using System;
using System.Text;
using Xunit;

namespace ExtensionDevice_SOLVADOR_Curtain.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void LicenceShowsTheServersRefusalForAnEmptyAndAWrongKey()
        {
            using (var driver = DriverHost.Start())
            {
                Assert.Equal("Licence key required", DriverHost.WaitFor(driver, "licence", "Licence key required"));
                driver.SetUserAttribute("LicenseKey", "WRONG-KEY");
                Assert.Equal("Licence key invalid", DriverHost.WaitFor(driver, "licence", "Licence key invalid"));
            }
        }

        [Fact]
        public void PolicyAllowsAnActiveLicenceOrARunningTrialUnlessStopping()
        {
            DateTime now = DateTime.UtcNow;
            // Only the first argument, the status and the expiry change between these cases: a
            // trial ending tomorrow passes, one that ended yesterday fails, and a true first
            // argument refuses even an active licence.
            Assert.True(LicencePolicy.AllowsMovement(false, true, true, "active", null, now));
            Assert.True(LicencePolicy.AllowsMovement(false, true, true, "trial", now.AddDays(1), now));
            Assert.False(LicencePolicy.AllowsMovement(false, true, true, "trial", now.AddDays(-1), now));
            Assert.False(LicencePolicy.AllowsMovement(true, true, true, "active", null, now));
        }

        [Fact]
        public void OfflineLicenceRefusesAForgedSignatureAndAMalformedMac()
        {
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"version\":1,\"mac\":\"001A2B3C4D5E\",\"status\":\"active\"}"));
            string envelope = "{\"payload\":\"" + payload + "\",\"signature\":\"" + Convert.ToBase64String(new byte[384]) + "\"}";
            // The payload's MAC matches this one in other notation, so only the signature can fail
            // it; the next line fails on the non-hex digit g.
            Assert.False(OfflineLicence.IsValid(envelope, "00:1a:2b:3c:4d:5e", "KEY"));
            Assert.False(OfflineLicence.IsValid(envelope, "00:1a:2b:3c:4d:5g", "KEY"));
        }
    }
}
