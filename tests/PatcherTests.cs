/*
 * Exercises Patcher against a local TestServer in the program's own folder. It covers reading the
 * installed level from patch.dat, parsing and filtering the patch index, and applying patches. The
 * update path is checked through the Update helper, which chains fetch, level, selection and apply
 * as Program.Main does and returns the error string. The base folder is wiped before and after
 * each test, so every test starts at level 0 with no data folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using Xunit;

namespace NexusLauncher.Tests
{
    /// <summary>
    /// Patcher's jobs: installed level, patch index, update and the update's error paths.
    /// </summary>
    public sealed class PatcherTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own server on a fresh port.
        /// </summary>
        private readonly TestServer _server = new TestServer();

        public PatcherTests()
        {
            TestServer.CleanBaseDirectory();
        }

        public void Dispose()
        {
            _server.Dispose();
            TestServer.CleanBaseDirectory();
        }

        /// <summary>
        /// patch.dat absent, or not a number, reads as level 0.
        /// </summary>
        [Fact]
        public void InstalledLevelIsZeroWithoutAValidPatchDat()
        {
            Patcher patcher = new Patcher(_server.BaseUrl, "patchlist.txt", "game");
            Assert.Equal(0, patcher.GetClientPatchNumber());

            // A non-numeric patch.dat must read as level 0 rather than throw.
            File.WriteAllText(TestServer.InBaseDir("patch.dat"), "seven");
            Assert.Equal(0, patcher.GetClientPatchNumber());
        }

        /// <summary>
        /// Bad index lines are skipped, the rest sorted; needed are those above the level; a failed fetch says so.
        /// </summary>
        [Fact]
        public void IndexKeepsValidPatchesSortedAndPicksThoseAboveTheLevel()
        {
            // Of these lines only "2 two.zip", "3 sub/three.zip" and the first "5 five.zip" should
            // survive: comments, blanks, lines without a number and a name, numbers 0 and -1, a
            // parent-folder path, an absolute URL and the second listing of 5 are all dropped.
            _server.Put("patchlist.txt", Encoding.UTF8.GetBytes(
                "# comment\n; comment\n\n5 five.zip\nmalformed\nx x.zip\n0 zero.zip\n-1 minus.zip\n" +
                "4 ../up.zip\n6 http://elsewhere/six.zip\n2 two.zip\n5 again.zip\n3 sub/three.zip\n"));
            Patcher patcher = new Patcher(_server.BaseUrl, "patchlist.txt", "game");
            string error = null;

            List<PatchInfo> all = patcher.FetchPatchIndex(ref error);

            Assert.Null(error);
            Assert.Equal(new int[] { 2, 3, 5 }, all.ConvertAll(delegate(PatchInfo p) { return p.Number; }));
            Assert.Equal(new string[] { "two.zip", "sub/three.zip", "five.zip" }, all.ConvertAll(delegate(PatchInfo p) { return p.FileName; }));
            // Level 2 selects only numbers strictly above it, so 2 itself is excluded.
            Assert.Equal(new int[] { 3, 5 }, patcher.GetNeededPatches(all, 2).ConvertAll(delegate(PatchInfo p) { return p.Number; }));

            // A port that was free a moment ago has no listener, so the fetch fails with an empty
            // list rather than null, plus a prefixed message.
            Patcher unreachable = new Patcher("http://127.0.0.1:" + TestServer.FreePort() + "/", "patchlist.txt", "game");
            Assert.Empty(unreachable.FetchPatchIndex(ref error));
            Assert.StartsWith("Failed to fetch patch index: ", error);
        }

        /// <summary>
        /// Two patches are applied in order into the program's folder and the level is recorded.
        /// </summary>
        [Fact]
        public void UpdateAppliesPatchesInOrderAndRecordsTheLevel()
        {
            // The index lists 2 before 1; a.txt ending as "two" proves 1 was applied first, and
            // b.txt from patch 1 survives because patch 2 leaves it alone.
            _server.Put("patchlist.txt", Encoding.UTF8.GetBytes("2 2.zip\n1 1.zip\n"));
            _server.Put("1.zip", TestServer.MakeZip("data/a.txt", "one", "data/b.txt", "b"));
            _server.Put("2.zip", TestServer.MakeZip("data/a.txt", "two"));
            List<int> progress = new List<int>();
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e) { progress.Add(e.ProgressPercentage); };

            Assert.Null(Update("patchlist.txt", worker));

            Assert.Equal("two", File.ReadAllText(TestServer.InBaseDir("data/a.txt")));
            Assert.Equal("b", File.ReadAllText(TestServer.InBaseDir("data/b.txt")));
            Assert.Equal("2", File.ReadAllText(TestServer.InBaseDir("patch.dat")));
            Assert.False(Directory.Exists(TestServer.InBaseDir("_patch_tmp")));
            Assert.Equal(100, progress[progress.Count - 1]);
        }

        /// <summary>
        /// A missing archive, an escaping entry and a pending cancellation stop the update; launcher files are skipped.
        /// </summary>
        [Fact]
        public void UpdateStopsOnErrorsAndSkipsTheLauncher()
        {
            _server.Put("1.zip", TestServer.MakeZip("data/a.txt", "one"));
            _server.Put("missing.txt", Encoding.UTF8.GetBytes("1 1.zip\n2 gone.zip\n"));
            // Patch 1 succeeds before gone.zip returns 404, and patch.dat then holds 1, so the
            // level is written after each applied patch.
            Assert.StartsWith("Download failed for gone.zip: ", Update("missing.txt", null));
            Assert.Equal("1", File.ReadAllText(TestServer.InBaseDir("patch.dat")));

            _server.Put("unsafe.zip", TestServer.MakeZip("../escape.txt", "out"));
            _server.Put("unsafe.txt", Encoding.UTF8.GetBytes("2 unsafe.zip\n"));
            // The next update starts at level 1, so patch 2 is attempted with an entry that leaves
            // the base folder.
            Assert.StartsWith("Extract failed: Unsafe path in patch: ../escape.txt", Update("unsafe.txt", null));
            Assert.False(File.Exists(TestServer.InBaseDir("../escape.txt")));

            _server.Put("launcher.zip", TestServer.MakeZip("NexusLauncher.exe", "new launcher", "data/c.txt", "c"));
            _server.Put("launcher.txt", Encoding.UTF8.GetBytes("2 launcher.zip\n"));
            // An archive holding the launcher executable still succeeds; only that entry is
            // skipped.
            Assert.Null(Update("launcher.txt", null));
            Assert.False(File.Exists(TestServer.InBaseDir("NexusLauncher.exe")));
            Assert.True(File.Exists(TestServer.InBaseDir("data/c.txt")));

            _server.Put("cancel.txt", Encoding.UTF8.GetBytes("3 1.zip\n"));
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            // CancelAsync on a worker that was never started still sets CancellationPending, so
            // the update is cancelled before patch 3 and the level stays 2.
            worker.CancelAsync();
            Assert.Equal("Cancelled.", Update("cancel.txt", worker));
            Assert.Equal("2", File.ReadAllText(TestServer.InBaseDir("patch.dat")));
        }

        /// <summary>
        /// A null worker is passed in the error tests, so the patcher must accept a missing worker.
        /// </summary>
        private string Update(string indexFile, BackgroundWorker worker)
        {
            Patcher patcher = new Patcher(_server.BaseUrl, indexFile, "game");
            string error = null;
            List<PatchInfo> needed = patcher.GetNeededPatches(patcher.FetchPatchIndex(ref error), patcher.GetClientPatchNumber());
            patcher.DownloadAndApplyMissingPatches(worker, needed, ref error);
            return error;
        }
    }
}
