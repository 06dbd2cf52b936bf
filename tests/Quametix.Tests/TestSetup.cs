using System;
using System.IO;
using Xunit;

// The program keeps its settings and data in static state (EngineSettings, QUAMETIX_DATA): test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinFwView.Tests
{
    internal static class TestData
    {
        // one temporary data folder for the whole test run (QUAMETIX_DATA), unless the caller named one
        public static void Use()
        {
            // A folder named by the caller is kept; otherwise each run gets its own fresh folder
            // under the temp path.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("QUAMETIX_DATA")))
                Environment.SetEnvironmentVariable("QUAMETIX_DATA", Path.Combine(Path.GetTempPath(), "quametix-tests-" + Guid.NewGuid().ToString("N")));
        }
    }
}
