using System;
using System.IO;
using MelvoTor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelvoTor.Tests
{
    // The tests run in a sandbox of their own (MELVOTOR_TEST_ROOT), with the embedded libraries
    // resolved as Program.Main has them.
    internal static class Sandbox
    {
        public static readonly string Root = NewRoot();

        static Sandbox()
        {
            Environment.SetEnvironmentVariable("MELVOTOR_TEST_ROOT", Root);
            AppDomain.CurrentDomain.AssemblyResolve += Embedded.Resolve;
            Directory.CreateDirectory(Paths.Home);
        }

        public static string NewRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "melvotor-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return root;
        }
    }
}
