using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Iris.Tests
{
    /// <summary>
    /// A stand-in Windows CE device: a temporary folder named by RAPI_DEVICE_ROOT while the test runs.
    /// </summary>
    public sealed class DeviceFolder : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "device-" + Guid.NewGuid().ToString("N"));

        public DeviceFolder(bool connected = true)
        {
            if (connected)
                Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("RAPI_DEVICE_ROOT", Root);
        }

        /// <summary>Writes a file at a device path given with slashes; returns its full local path.</summary>
        public string Put(string devicePath, string text)
        {
            string path = Path.Combine(Root, devicePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("RAPI_DEVICE_ROOT", null);
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
        }
    }
}
