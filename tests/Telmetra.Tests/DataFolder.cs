using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telmetra.Tests
{
    /// <summary>
    /// A fresh Telmetra data folder for one test: PathUtils reads TELMETRA_DATA, and the registry
    /// of the test process lives in a folder of its own, so nothing real is touched.
    /// </summary>
    public sealed class DataFolder : IDisposable
    {
        public static readonly string Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "telmetra-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);

        public readonly string Path;

        static DataFolder()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", System.IO.Path.Combine(Root, "registry"));
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(Root, true); } catch (Exception) { } };
        }

        public DataFolder()
        {
            Path = System.IO.Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            Environment.SetEnvironmentVariable("TELMETRA_DATA", Path);
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch (Exception) { }
        }
    }
}
