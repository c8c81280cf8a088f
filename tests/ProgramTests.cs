/*
 * Checks the whole start path of Program.Main: it patches the program folder from a local server,
 * then starts a shell script as the game. The script copies the patched file, which proves both
 * patch order and that the game runs in the program's folder.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace NexusLauncher.Tests
{
    /// <summary>
    /// The launcher's start: patch, then start the game.
    /// </summary>
    public sealed class ProgramTests : IDisposable
    {
        public ProgramTests()
        {
            TestServer.CleanBaseDirectory();
        }

        public void Dispose()
        {
            TestServer.CleanBaseDirectory();
        }

        /// <summary>
        /// Main applies the missing patch, starts the game from the program's folder and exits 0.
        /// </summary>
        [Fact]
        public void MainPatchesThenStartsTheGame()
        {
            // The copy goes through a temporary name and is then renamed, so the polling loop
            // never reads a half-written game-ran.txt.
            File.WriteAllText(TestServer.InBaseDir("test-game.sh"), "#!/bin/sh\ncp data/a.txt game-ran.tmp && mv game-ran.tmp game-ran.txt\n");
            // With UseShellExecute off the script is started directly, so it needs the execute bit
            // and a Unix host.
            File.SetUnixFileMode(TestServer.InBaseDir("test-game.sh"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
            using (TestServer server = new TestServer())
            {
                server.Put("patchlist.txt", Encoding.UTF8.GetBytes("1 1.zip\n"));
                server.Put("1.zip", TestServer.MakeZip("data/a.txt", "one"));

                Assert.Equal(0, Program.Main(new string[] { server.BaseUrl, "patchlist.txt", "test-game.sh" }));
            }

            Assert.Equal("1", File.ReadAllText(TestServer.InBaseDir("patch.dat")));
            // Main returns once the game is started, so this waits up to 100 times 100 ms for the
            // script to finish.
            for (int i = 0; i < 100 && !File.Exists(TestServer.InBaseDir("game-ran.txt")); i++)
                Thread.Sleep(100);
            Assert.Equal("one", File.ReadAllText(TestServer.InBaseDir("game-ran.txt")));
        }
    }
}
