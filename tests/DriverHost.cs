using System.Diagnostics;
using System.Threading;

namespace ExtensionDevice_SOLVADOR_Curtain.Tests
{
    // Joins the driver as the host does: new driver, Initialize(), the settings, Connect().
    internal static class DriverHost
    {
        public static CurtainDriver Start(params string[] settings)
        {
            var driver = new CurtainDriver();
            driver.Initialize();
            for (int i = 0; i + 1 < settings.Length; i += 2) driver.SetUserAttribute(settings[i], settings[i + 1]);
            driver.Connect();
            return driver;
        }

        // Polls a property until it shows the expected text or the time runs out; returns what it showed.
        public static object WaitFor(CurtainDriver driver, string property, object expected, int seconds = 10)
        {
            Stopwatch clock = Stopwatch.StartNew();
            object value = driver.Properties[property];
            while (!Equals(value, expected) && clock.Elapsed.TotalSeconds < seconds)
            {
                Thread.Sleep(50);
                value = driver.Properties[property];
            }
            return value;
        }
    }
}
