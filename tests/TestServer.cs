/*
 * Provides a throwaway HTTP patch server and file helpers for the tests. Files stored with Put are
 * served by a background thread until Dispose closes the listener. MakeZip builds patch archives
 * in memory, and CleanBaseDirectory removes what tests and the patcher leave in the program's
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Patcher works in the program's own folder, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NexusLauncher.Tests
{
    /// <summary>
    /// Patch server for the tests: serves the files that a test puts, on 127.0.0.1.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Keys are request paths without the leading slash, so "sub/three.zip" matches a request
        /// for /sub/three.zip.
        /// </summary>
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();

        public TestServer()
        {
            BaseUrl = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // A background thread does not keep the test process alive if the listener is never
            // closed.
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public string BaseUrl { get; private set; }

        public void Put(string path, byte[] body)
        {
            _files[path] = body;
        }

        public void Dispose()
        {
            // Closing the listener makes the blocked GetContext throw, which ends the Serve loop.
            _listener.Close();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = _listener.GetContext();
                    byte[] body;
                    if (_files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out body))
                    {
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                    {
                        // Unknown paths get 404 with no body, which the patcher must report as a
                        // download failure.
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            }
            catch (Exception) {} // the listener was closed
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read back and released.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static byte[] MakeZip(params string[] namesAndContents)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen keeps the memory stream usable after the archive is disposed.
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    // Arguments come in pairs, name then content, so MakeZip("a", "x", "b", "y")
                    // makes two entries.
                    for (int i = 0; i < namesAndContents.Length; i += 2)
                    {
                        using (StreamWriter writer = new StreamWriter(zip.CreateEntry(namesAndContents[i]).Open()))
                            writer.Write(namesAndContents[i + 1]);
                    }
                }
                // The archive writes its central directory on dispose, so the bytes are read only
                // after the inner using ends.
                return ms.ToArray();
            }
        }

        public static string InBaseDir(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        /// <summary>
        /// Removes all that the tests and Patcher leave in the program's folder.
        /// </summary>
        public static void CleanBaseDirectory()
        {
            // "../escape.txt" sits beside the program folder, where a wrongly accepted archive
            // entry would land.
            foreach (string name in new string[] { "patch.dat", "NexusLauncher.exe", "test-game.sh", "game-ran.txt", "../escape.txt" })
                File.Delete(InBaseDir(name));
            foreach (string name in new string[] { "_patch_tmp", "data" })
                if (Directory.Exists(InBaseDir(name)))
                    Directory.Delete(InBaseDir(name), true);
        }
    }
}
