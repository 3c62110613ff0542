// Stand-in for the host SDK's runtime helpers (Crestron Home is not available here): each hands
// on to .NET, the console and notices to standard output.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;

namespace Crestron.SimplSharp
{
    public sealed class CTimer : IDisposable
    {
        private readonly Timer timer;
        public CTimer(TimerCallback callback, object userSpecific, long dueTime, long repeatPeriod) { timer = new Timer(callback, userSpecific, dueTime, repeatPeriod); }
        public void Stop() { timer.Change(Timeout.Infinite, Timeout.Infinite); }
        public void Dispose() { timer.Dispose(); }
    }

    public static class CrestronConsole
    {
        public static void PrintLine(string message) { Console.WriteLine(message); }
    }

    public static class ErrorLog
    {
        /// <summary>
        /// Writes to standard output, while the host's ErrorLog writes to the processor's error
        /// log.
        /// </summary>
        public static void Notice(string message) { Console.WriteLine("Notice: " + message); }
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET { GET_MAC_ADDRESS }

        // The MAC of this machine's first network adapter that has one, or "" when none has.
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
        {
            // The adapter argument is ignored here, while the host's helper reads the adapter it
            // is given.
            byte[] mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .FirstOrDefault(b => b.Length == 6);
            return mac == null ? "" : string.Join(":", mac.Select(b => b.ToString("x2")));
        }
    }
}

namespace Crestron.SimplSharp.Cryptography
{
    public struct RSAParameters
    {
        public byte[] Modulus;
        public byte[] Exponent;
    }

    public sealed class RSACryptoServiceProvider : IDisposable
    {
        private readonly RSA rsa = RSA.Create();

        public void ImportParameters(RSAParameters parameters)
        {
            rsa.ImportParameters(new System.Security.Cryptography.RSAParameters { Modulus = parameters.Modulus, Exponent = parameters.Exponent });
        }

        public bool VerifyData(byte[] data, string hashName, byte[] signature)
        {
            return rsa.VerifyData(data, signature, new HashAlgorithmName(hashName), RSASignaturePadding.Pkcs1);
        }

        public void Dispose() { rsa.Dispose(); }
    }
}
