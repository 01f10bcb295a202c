using System;
using System.IO;
using Xunit;

// The code works in the current directory, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tako.Tests
{
    // Runs each test in a fresh temporary folder.
    public abstract class TempFolder : IDisposable
    {
        private readonly string previous = Environment.CurrentDirectory;
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        protected TempFolder()
        {
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previous;
            Directory.Delete(folder, true);
        }
    }
}
