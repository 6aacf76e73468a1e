/*
 * Runs each library feature once against real state. It sets up session storage in the given
 * folder or a temp folder and reads a session id. It then round-trips a string through the shared
 * cipher, prints the platform id, and starts and then stops the telemetry client.
 */
using System;
using System.IO;
using TelemetryLib;
using Utilities;

namespace Example
{
    /// <summary>
    /// Calls both libraries as the recovery tool does and prints each result.
    /// Usage: dotnet run --project example -- [session folder]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string sessionFolder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "example-sessions");
            // Initialize comes first because the session id read next is kept in a file in this
            // folder.
            AppSessionManager.Instance.Initialize(sessionFolder);
            Console.WriteLine("Session id of Example: " + AppSessionManager.Instance.GetApplicationSessionId("Example"));

            string encrypted = CommonCipher.GetInstance().EncryptAndEncodeAsBase64("Hello, recovery tool");
            Console.WriteLine("Encrypted: " + encrypted);
            Console.WriteLine("Decrypted: " + CommonCipher.GetInstance().DecryptBase64EncodedData(encrypted));

            Console.WriteLine("Platform id: " + SMbios_utils.getPlatformID());

            Console.WriteLine("Telemetry started: " + PlatinumClient.Instance.StartClient());
            Console.WriteLine("Telemetry stopped: " + PlatinumClient.Instance.StopClient());
        }
    }
}
