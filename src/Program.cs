/*
 * Runs the launcher from the command line. It reads the remote patch index and the installed
 * level, then applies every patch above that level in the program's own folder, reporting progress
 * to the console. After that it starts the game executable from the same folder. Each failure step
 * writes its message to standard error and stops with exit code 1 before anything later runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace NexusLauncher
{
    /// <summary>
    /// Starts the launcher: applies the missing patches, then starts the game.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Arguments: baseUrl indexFile gameExe. Returns 0 once the game is started, 1 on an error.
        /// </summary>
        internal static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: NexusLauncher <baseUrl> <indexFile> <gameExe>");
                return 1;
            }

            Patcher patcher = new Patcher(args[0], args[1], args[2]);
            string error = null;
            List<PatchInfo> all = patcher.FetchPatchIndex(ref error);
            if (error != null)
            {
                Console.Error.WriteLine(error);
                return 1;
            }

            // Only patches numbered above the level read from the program folder are passed on; an
            // empty list still flows through to the game start.
            List<PatchInfo> needed = patcher.GetNeededPatches(all, patcher.GetClientPatchNumber());
            // The worker is never started with RunWorkerAsync; the patcher runs on this thread and
            // uses the worker only to report progress and read the cancellation flag.
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
            worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
            {
                Console.WriteLine("{0,3}% {1}", e.ProgressPercentage, e.UserState);
            };
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
            {
                // Setting Cancel keeps the process alive on Ctrl+C, so the patcher can notice
                // CancellationPending and return its own error instead of being killed
                // mid-extract.
                e.Cancel = true;
                worker.CancelAsync();
            };

            if (!patcher.DownloadAndApplyMissingPatches(worker, needed, ref error))
            {
                Console.Error.WriteLine(error);
                return 1;
            }

            string gameDir = AppDomain.CurrentDomain.BaseDirectory;
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(gameDir, patcher.GameExeName));
            startInfo.WorkingDirectory = gameDir;
            startInfo.UseShellExecute = false;
            // Main does not wait for the game, so 0 means only that the process was started.
            Process.Start(startInfo);
            return 0;
        }
    }
}
