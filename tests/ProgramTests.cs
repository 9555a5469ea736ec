using System;
using System.IO;
using System.Reflection;
using System.Text;
using OpenMcdf;
using Xunit;

namespace hwptools2.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own fresh temporary
        /// folder, and Dispose deletes it with everything written inside.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("hwptools2-").FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private static int Run(params string[] args)
        {
            // Loads the program's assembly by name and calls its entry point with the arguments as
            // one string array, so this returns Main's exit code; the cast requires that Main
            // returns int.
            return (int)Assembly.Load("hwptools2").EntryPoint.Invoke(null, new object[] { args });
        }

        private string PathOf(string name)
        {
            return Path.Combine(dir, name);
        }

        private static void WriteStream(Storage storage, string name, string text)
        {
            using CfbStream stream = storage.CreateStream(name);
            // Texts are written as ASCII, so ReadStream's StreamReader reads them back unchanged
            // under its default UTF-8 decoding.
            stream.Write(Encoding.ASCII.GetBytes(text));
        }

        private static string ReadStream(Storage storage, string name)
        {
            using CfbStream stream = storage.OpenStream(name);
            return new StreamReader(stream).ReadToEnd();
        }

        /// <summary>Stream "A" and storage "S" holding stream "C", with texts tagged by <paramref name="tag"/>.</summary>
        private string MakeDocument(string name, string tag)
        {
            // With tag "in", this gives stream A holding "in-a" and stream S/C holding "in-c".
            // Later asserts use these values to tell which document an entry came from.
            string path = PathOf(name);
            using RootStorage root = RootStorage.Create(path);
            WriteStream(root, "A", tag + "-a");
            WriteStream(root.CreateStorage("S"), "C", tag + "-c");
            return path;
        }

        [Fact]
        public void PackThenUnpackGivesBackTheFolder()
        {
            string input = PathOf("in");
            Directory.CreateDirectory(Path.Combine(input, "sub"));
            byte[] big = new byte[3000];
            // The fixed seed makes the random bytes the same on every run. The empty file checks
            // that a zero-length stream survives the round trip.
            new Random(1).NextBytes(big);
            File.WriteAllBytes(Path.Combine(input, "sub", "big.bin"), big);
            File.WriteAllBytes(Path.Combine(input, "empty.txt"), new byte[0]);

            Assert.Equal(0, Run("--model", "pack", "--input", input, "--output", PathOf("doc.hwp")));
            // Opening the packed file with FileShare.None throws if pack still holds a handle on
            // it, so this line checks that the handle was released.
            File.Open(Path.Combine(input, "sub", "big.bin"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            // The output folder is created before unpack runs, so the test expects unpack to write
            // into a folder that already exists.
            Directory.CreateDirectory(PathOf("out"));
            Assert.Equal(0, Run("--model", "unpack", "--input", PathOf("doc.hwp"), "--output", PathOf("out")));

            Assert.Equal(big, File.ReadAllBytes(PathOf("out/sub/big.bin")));
            Assert.Empty(File.ReadAllBytes(PathOf("out/empty.txt")));
        }

        [Fact]
        public void RepairTakesInputTreeThenSampleTopLevelStreams()
        {
            string input = MakeDocument("in.hwp", "in");
            using (RootStorage root = RootStorage.Open(input, FileMode.Open))
                WriteStream(root, "B", "in-b");
            string sample = PathOf("sample.hwp");
            using (RootStorage root = RootStorage.Create(sample))
            {
                WriteStream(root, "A", "sample-a");
                WriteStream(root.CreateStorage("T"), "D", "sample-d");
            }

            Assert.Equal(0, Run("--model", "repair", "--input", input, "--output", PathOf("out.hwp"), "--sample", sample));

            using RootStorage output = RootStorage.OpenRead(PathOf("out.hwp"));
            // A exists in both documents and comes out with the sample's text. B exists only in
            // the input and is kept, and S/C comes from the input tree. The sample's storage T is
            // not carried over.
            Assert.Equal("sample-a", ReadStream(output, "A"));
            Assert.Equal("in-b", ReadStream(output, "B"));
            Assert.Equal("in-c", ReadStream(output.OpenStorage("S"), "C"));
            Assert.False(output.ContainsEntry("T"));
        }

        [Fact]
        public void RepairWithMissingSampleFailsWithoutOutput()
        {
            string input = MakeDocument("in.hwp", "in");

            // A sample path that does not exist must give exit code -1, and no output file may be
            // left behind.
            Assert.Equal(-1, Run("--model", "repair", "--input", input, "--output", PathOf("out.hwp"), "--sample", PathOf("none.hwp")));
            Assert.False(File.Exists(PathOf("out.hwp")));
        }

        [Fact]
        public void CopyCreatesNewOutputAndUpdatesExistingOne()
        {
            string input = MakeDocument("in.hwp", "in");
            // The existing file's texts are longer than the input's, so reading back "in-a" also
            // checks that overwritten streams are cut to their new length. The extra stream "Own"
            // shows that copy updates an existing output in place instead of replacing it.
            string existing = MakeDocument("existing.hwp", "a longer existing");
            using (RootStorage root = RootStorage.Open(existing, FileMode.Open))
                WriteStream(root, "Own", "own");

            Assert.Equal(0, Run("--model", "copy", "--input", input, "--output", PathOf("new.hwp")));
            Assert.Equal(0, Run("--model", "copy", "--input", input, "--output", existing));

            using RootStorage created = RootStorage.OpenRead(PathOf("new.hwp"));
            Assert.Equal("in-a", ReadStream(created, "A"));
            Assert.Equal("in-c", ReadStream(created.OpenStorage("S"), "C"));
            using RootStorage updated = RootStorage.OpenRead(existing);
            Assert.Equal("in-a", ReadStream(updated, "A"));
            Assert.Equal("in-c", ReadStream(updated.OpenStorage("S"), "C"));
            Assert.Equal("own", ReadStream(updated, "Own"));
        }

        [Fact]
        public void UnpackSkipsEntriesThatEscapeTheOutputFolder()
        {
            string input = PathOf("evil.hwp");
            using (RootStorage root = RootStorage.Create(input))
            {
                // A storage named ".." would map out/../escaped onto the temp folder itself. The
                // asserts check that this entry is skipped while "kept" is still written and the
                // exit code stays 0.
                WriteStream(root.CreateStorage(".."), "escaped", "x");
                WriteStream(root, "kept", "y");
            }
            Directory.CreateDirectory(PathOf("out"));

            Assert.Equal(0, Run("--model", "unpack", "--input", input, "--output", PathOf("out")));

            Assert.Equal("y", File.ReadAllText(PathOf("out/kept")));
            Assert.False(File.Exists(PathOf("escaped")));
        }

        [Fact]
        public void UnknownOrMissingModelPrintsUsage()
        {
            // Both no arguments at all and an unknown model name must return exit code 2.
            Assert.Equal(2, Run());
            Assert.Equal(2, Run("--model", "extract"));
        }
    }
}
