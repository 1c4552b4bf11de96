/*
 * Runs a real Azurite blob server for the tests. The constructor picks a free loopback port,
 * starts azurite-blob on it in memory, polls until the port accepts connections, and only then
 * builds a CloudBlobClient for Azurite's development account. xUnit creates one instance for the
 * Azurite collection and calls Dispose, which kills the process, once that collection is done.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Xunit;

namespace CyviNo.Tests
{
    /// <summary>
    /// An Azurite blob server on a free loopback port, started for the tests and stopped after them.
    /// </summary>
    public sealed class AzuriteServer : IDisposable
    {
        // Azurite's published development account.
        private const string ACCOUNT_KEY = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
        private readonly Process process;

        public CloudBlobClient Client { get; }

        public AzuriteServer()
        {
            // Port 0 lets the system choose a free port. The listener is stopped right away so
            // that Azurite can bind the same port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // With in-memory persistence every blob disappears when the process ends. The
            // API-version check is skipped so that this storage client's requests are accepted.
            process = Process.Start(new ProcessStartInfo("azurite-blob",
                "--blobHost 127.0.0.1 --blobPort " + port + " --inMemoryPersistence --disableTelemetry --skipApiVersionCheck --loose")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Empty handlers and asynchronous reads keep both redirected pipes drained, so Azurite
            // never blocks writing to a full pipe.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Tries to connect every 200 ms. The filter catches only attempts 0 to 99, so after
            // 100 waits (about 20 seconds) the SocketException escapes and the constructor fails.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) { }
                    break;
                }
                catch (SocketException) when (attempt < 100)
                {
                    Thread.Sleep(200);
                }
            }
            // A path-style endpoint with the account name in the path, which is the address form
            // Azurite serves.
            Client = CloudStorageAccount.Parse(string.Format(
                "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey={0};BlobEndpoint=http://127.0.0.1:{1}/devstoreaccount1;",
                ACCOUNT_KEY, port)).CreateCloudBlobClient();
        }

        /// <summary>
        /// Creates a container that anyone may read and returns it.
        /// </summary>
        public CloudBlobContainer CreateContainer(string name)
        {
            CloudBlobContainer container = Client.GetContainerReference(name);
            container.CreateIfNotExists(BlobContainerPublicAccessType.Container);
            return container;
        }

        /// <summary>
        /// The address of a container with a SAS token that allows everything for an hour.
        /// </summary>
        public string SharedAccessSignature(CloudBlobContainer container)
        {
            // The token from GetSharedAccessSignature starts with "?", so appending it to the
            // container URI gives a usable address, valid for one hour from this call.
            return container.Uri + container.GetSharedAccessSignature(new SharedAccessBlobPolicy
            {
                Permissions = SharedAccessBlobPermissions.Read | SharedAccessBlobPermissions.Write | SharedAccessBlobPermissions.List | SharedAccessBlobPermissions.Create | SharedAccessBlobPermissions.Delete,
                SharedAccessExpiryTime = DateTimeOffset.UtcNow.AddHours(1),
            });
        }

        public void Dispose()
        {
            try
            {
                // Kill throws InvalidOperationException when the process has already exited;
                // catching it keeps Dispose from failing. The wait is capped at five seconds.
                process.Kill();
                process.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    /// <summary>
    /// Ties the name "Azurite" to the fixture, so every class marked with that collection shares
    /// one server.
    /// </summary>
    [CollectionDefinition("Azurite")]
    public class AzuriteCollection : ICollectionFixture<AzuriteServer>
    {
    }
}
