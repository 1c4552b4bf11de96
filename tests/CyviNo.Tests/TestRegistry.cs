using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace CyviNo.Tests
{
    /// <summary>
    /// Points Mono's HKEY_LOCAL_MACHINE at a folder of the tests' own before any registry use, so
    /// the machine's registry is left alone.
    /// </summary>
    public sealed class TestRegistry : IDisposable
    {
        private readonly string path = Path.Combine(Path.GetTempPath(), "cyvino-registry-" + Guid.NewGuid().ToString("N"));

        public TestRegistry()
        {
            Directory.CreateDirectory(path);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", path);
        }

        /// <summary>
        /// Removes a key of HKEY_LOCAL_MACHINE with everything below it.
        /// </summary>
        public void DeleteKey(string keyPath)
        {
            Registry.LocalMachine.DeleteSubKeyTree(keyPath, false);
        }

        public void Dispose()
        {
            Directory.Delete(path, true);
        }
    }

    [CollectionDefinition("Registry")]
    public class RegistryCollection : ICollectionFixture<TestRegistry>
    {
    }
}
