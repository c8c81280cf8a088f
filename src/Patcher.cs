/*
 * Downloads a remote text index of numbered patch archives and applies the ones numbered above the
 * value stored in patch.dat beside the executable. FetchPatchIndex parses the index into a list
 * ordered by PatchInfoComparer, and GetNeededPatches filters that list against the current number.
 * DownloadAndApplyMissingPatches then runs DownloadToFile and ExtractZipSafe for each patch in
 * turn, extracting over the application directory and recording each patch number as soon as that
 * patch is applied. Each patch gets an equal slice of a 0-100 progress range, split roughly 70/30
 * between download and extraction, and is reported through an optional BackgroundWorker. Files are
 * written under temporary names and moved into place, with read-only flags cleared first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;

namespace NexusLauncher
{
    /// <summary>
    /// Lightweight patcher that downloads and applies numbered patch archives listed in a remote index.
    /// </summary>
    public sealed class Patcher
    {
        /// <summary>
        /// Root URL that both the index file and every patch file name are appended to through
        /// CombineUrl.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// Path of the index relative to _baseUrl.
        /// </summary>
        private readonly string _indexFile;
        private readonly string _gameExeName;

        /// <summary>
        /// Values are stored unchecked; a null or empty base URL makes CombineUrl return the other
        /// part alone.
        /// </summary>
        public Patcher(string baseUrl, string indexFile, string gameExeName)
        {
            _baseUrl = baseUrl;
            _indexFile = indexFile;
            _gameExeName = gameExeName;
        }

        public string GameExeName { get { return _gameExeName; } }

        /// <summary>
        /// Gets the current client patch number from patch.dat. Returns 0 if not found.
        /// </summary>
        public int GetClientPatchNumber()
        {
            // patch.dat sits in the application base directory, the same folder patches are
            // extracted into.
            string patchFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "patch.dat");
            if (!File.Exists(patchFile))
                return 0;
            // A read failure, non-numeric text or a negative value all yield 0, so every indexed
            // patch (numbers are always above 0) counts as needed; for example " 12\r\n" trims to
            // "12" and returns 12, while "-3" returns 0.
            try
            {
                int n;
                string s = File.ReadAllText(patchFile).Trim();
                return int.TryParse(s, out n) && n >= 0 ? n : 0;
            }
            catch (Exception) {}
            return 0;
        }

        /// <summary>
        /// Updates patch.dat with the given patch number.
        /// </summary>
        public void SetClientPatchNumber(int n)
        {
            string patchFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "patch.dat");
            // Writing a .tmp file first means a crash mid-write leaves the previous number intact;
            // File.Replace needs an existing target, so File.Move handles the first write.
            string tempFile = patchFile + ".tmp";
            // Any int is written, but GetClientPatchNumber reads a negative value back as 0.
            File.WriteAllText(tempFile, n.ToString(), System.Text.Encoding.ASCII);
            if (File.Exists(patchFile))
                File.Replace(tempFile, patchFile, null);
            else
                File.Move(tempFile, patchFile);
        }

        // -----------------------------
        // Fetch & parse patch index
        // -----------------------------
        public List<PatchInfo> FetchPatchIndex(ref string error)
        {
            // An empty list comes back both when the index has no valid lines and when fetching
            // fails, so callers must check error to tell them apart.
            error = null;
            List<PatchInfo> list = new List<PatchInfo>();

            try
            {
                // Proxy set to null bypasses the system proxy, and KeepAlive false closes the
                // connection after this single request.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(CombineUrl(_baseUrl, _indexFile));
                req.UserAgent = "NexusLauncher/2.0";
                req.Timeout = 15000;
                req.ReadWriteTimeout = 15000;
                req.KeepAlive = false;
                req.Proxy = null;

                string content;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
                {
                    content = sr.ReadToEnd();
                }

                // parse lines: "<num> <fileName>"
                string[] lines = content.Replace("\r", "").Split('\n');
                HashSet<int> used = new HashSet<int>();
                
                foreach (string line in lines)
                {
                    string s = line.Trim();
                    if (s.Length == 0 || s.StartsWith("#") || s.StartsWith(";"))
                        continue;

                    // At most two parts are produced, so a file name may itself contain spaces: "3
                    // patches/p 3.zip" gives "3" and "patches/p 3.zip"; the Trim below removes
                    // separators left at the start of the second part.
                    string[] parts = s.Split(new char[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 2)
                        continue;

                    int num = 0;
                    string fileName = parts[1].Trim();

                    // Lines with a zero, negative or non-numeric number are skipped silently.
                    if (int.TryParse(parts[0], out num) && num > 0 && fileName.Length > 0)
                    {
                        // Reject path traversal
                        if (fileName.Contains("..") || Uri.IsWellFormedUriString(fileName, UriKind.Absolute))
                        {
                            continue;
                        }
                        
                        // Prevent duplicates
                        if (used.Contains(num))
                            continue;

                        used.Add(num);
                        PatchInfo info = new PatchInfo();
                        info.Number = num;
                        info.FileName = fileName;
                        // -1 stands for an unknown size; this class never fills it in.
                        info.SizeBytes = -1;
                        list.Add(info);
                    }
                }

                // DownloadAndApplyMissingPatches applies patches in list order, so this comparer
                // decides the application order.
                list.Sort(new PatchInfoComparer());
            }
            catch (Exception ex)
            {
                error = "Failed to fetch patch index: " + ex.Message;
            }

            return list;
        }

        /// <summary>
        /// Returns list of patches that are greater than the current patch number.
        /// </summary>
        public List<PatchInfo> GetNeededPatches(List<PatchInfo> all, int currentPatch)
        {
            // Input order is preserved and null gives an empty list; with currentPatch 5 and
            // numbers [4, 5, 6, 8] the result is [6, 8].
            List<PatchInfo> needed = new List<PatchInfo>();
            if (all == null) return needed;

            foreach (PatchInfo p in all)
            {
                if (p.Number > currentPatch)
                    needed.Add(p);
            }
            return needed;
        }

        // -----------------------------
        // Download + extract + save
        // -----------------------------
        /// <summary>
        /// Downloads and applies all missing patches in sequence.
        /// </summary>
        public bool DownloadAndApplyMissingPatches(BackgroundWorker bw, List<PatchInfo> needed, ref string error)
        {
            error = null;
            // Nothing to apply counts as success and leaves the disk untouched.
            if (needed == null || needed.Count == 0)
                return true;

            string gameDir = AppDomain.CurrentDomain.BaseDirectory;
            string tempDir = Path.Combine(gameDir, "_patch_tmp");

            try
            {
                // Clean temp folder
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
                Directory.CreateDirectory(tempDir);

                // Process each patch
                for (int i = 0; i < needed.Count; i++)
                {
                    PatchInfo patch = needed[i];
                    // The index entry may include subfolders for the URL, but only its last
                    // segment names the local archive.
                    string downloadUrl = patch.FileName;
                    string fileName = Path.GetFileName(downloadUrl);
                    string localZip = Path.Combine(tempDir, fileName);

                    // Example with 4 patches at i = 1: progressStart 25, progressEnd 50,
                    // applyStart 25 + (int)(25 * 0.7 = 17.5) = 42.
                    int progressStart = (int)(i * 100.0 / needed.Count);
                    int progressEnd = (int)((i + 1) * 100.0 / needed.Count);
                    int applyStart = progressStart + (int)((progressEnd - progressStart) * 0.7); // ~70% for download, 30% for apply

                    // Download
                    bool ok = DownloadToFile(bw, CombineUrl(_baseUrl, downloadUrl), localZip, progressStart, applyStart, fileName, ref error);
                    // On failure the helper has already set error; the temp folder stays and
                    // patch.dat keeps the last fully applied number.
                    if (!ok) return false;

                    // Extract directly into the game directory
                    ok = ExtractZipSafe(bw, localZip, gameDir, applyStart, progressEnd, ref error);
                    if (!ok) return false;

                    // Save patch number immediately after successful extraction
                    // If canceled later, at least this one is "done" and won't re-download
                    SetClientPatchNumber(patch.Number);

                    // Delete the downloaded patch archive
                    try 
                    { 
                        // Clearing read-only lets the delete succeed; errors are ignored because
                        // the whole temp folder is removed afterwards anyway.
                        PrepareDestinationFile(localZip);
                        if (File.Exists(localZip)) 
                            File.Delete(localZip); 
                    } 
                    catch (Exception) {}
                }

                // Cleanup temp
                try
                {
                    if (Directory.Exists(tempDir))
                        Directory.Delete(tempDir, true);
                }
                catch (Exception) {}

                if (bw != null && bw.WorkerReportsProgress)
                    bw.ReportProgress(100, "Patch completed.");

                return true;
            }
            catch (Exception ex)
            {
                // Catches errors the helpers do not handle themselves, such as creating the temp
                // folder or writing patch.dat.
                error = ex.Message;
                return false;
            }
        }

        // ------------------------
        // Helpers
        // ------------------------
        private string GetGameDir()
        {
            // Same base directory used for patch.dat and as the extraction target.
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        private string CombineUrl(string a, string b)
        {
            // Joins with exactly one slash: "base" + "/x.zip" and "base/" + "x.zip" both give
            // "base/x.zip".
            if (string.IsNullOrEmpty(a)) return b;
            if (string.IsNullOrEmpty(b)) return a;
            
            if (!a.EndsWith("/")) a += "/";
            while (b.StartsWith("/")) b = b.Substring(1);
            return a + b;
        }

        private string NormalizeRelativePath(string path)
        {
            // Whitespace-only or empty input returns empty, which ExtractZipSafe treats as an
            // entry to skip.
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;

            // Both slash styles map to the platform separator, and leading separators are stripped
            // so Path.Combine does not treat the entry as rooted and discard destDir.
            string normalized = path
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar);

            while (normalized.StartsWith(Path.DirectorySeparatorChar.ToString()))
                normalized = normalized.Substring(1);

            return normalized;
        }

        /// <summary>
        /// Checks if a path refers to the current launcher or NexusLauncher.exe to avoid self-overwrite lock.
        /// </summary>
        private bool IsLauncherFile(string relativePath)
        {
            // Only the file name is compared, case-insensitively, so an entry with the launcher's
            // name in any subfolder is also skipped.
            string name = Path.GetFileName(relativePath);
            string currentExe = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            return string.Equals(name, currentExe, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "NexusLauncher.exe", StringComparison.OrdinalIgnoreCase);
        }

        private bool DownloadToFile(BackgroundWorker bw, string url, string outPath, int progressStart, int progressEnd, string displayFileName, ref string error)
        {
            error = null;
            // Data goes to a .part file first, so outPath only ever holds a complete download.
            string partPath = outPath + ".part";

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                if (File.Exists(partPath))
                    File.Delete(partPath);

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.UserAgent = "NexusLauncher/2.0";
                req.Timeout = 30000;
                req.ReadWriteTimeout = 30000;
                // Frac is capped at 1 below, so progress cannot pass progressEnd when more bytes
                // arrive than ContentLength reported.
                req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream responseStream = resp.GetResponseStream())
                using (FileStream fs = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // ContentLength is -1 when the server sends none; progress then stays at
                    // progressStart and the status shows only the megabytes read.
                    long totalBytes = resp.ContentLength;
                    long readBytes = 0;
                    byte[] buffer = new byte[65536]; // 64KB
                    int r = 0;
                    Stopwatch progressTimer = Stopwatch.StartNew();
                    int lastReportedProgress = progressStart;
                    if (bw != null && bw.WorkerReportsProgress)
                        bw.ReportProgress(progressStart, "Downloading " + displayFileName);

                    while ((r = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Cancellation is checked after each read; the using blocks close the
                        // .part file, which the next run deletes.
                        if (bw != null && bw.CancellationPending)
                        {
                            error = "Cancelled.";
                            return false;
                        }

                        fs.Write(buffer, 0, r);
                        readBytes += r;

                        // Calculate overall progress within the download range
                        int progress = progressStart;
                        if (totalBytes > 0)
                        {
                            double frac = Math.Min(1.0, (double)readBytes / totalBytes);
                            // Example with start 25, end 42 and half the bytes read: (int)(17 *
                            // 0.5 = 8.5) = 8, plus 25 gives 33.
                            progress = (int)((progressEnd - progressStart) * frac) + progressStart;
                        }

                        if (bw != null && bw.WorkerReportsProgress)
                        {
                            // Reports when the range end is reached, otherwise only when the value
                            // changed and at least 100 ms have passed, which keeps the UI from
                            // being flooded.
                            bool shouldReport = progress >= progressEnd || (progress != lastReportedProgress && progressTimer.ElapsedMilliseconds >= 100);
                            if (shouldReport)
                            {
                                string status = totalBytes > 0 ? string.Format("Downloading {0}  {1:F1}/{2:F1} MB", displayFileName, readBytes / 1048576.0, totalBytes / 1048576.0) : string.Format("Downloading {0}  {1:F1} MB", displayFileName, readBytes / 1048576.0);
                                lastReportedProgress = progress;
                                progressTimer.Restart();
                                bw.ReportProgress(Math.Max(progressStart, Math.Min(progressEnd, progress)), status);
                            }
                        }
                    }

                    // Flush(true) forces the data to disk before the file is renamed into place.
                    fs.Flush(true);
                }

                // Move into place
                PrepareDestinationFile(outPath);
                if (File.Exists(outPath))
                    File.Delete(outPath);
                File.Move(partPath, outPath);

                if (bw != null && bw.WorkerReportsProgress)
                    bw.ReportProgress(progressEnd, "Downloaded " + displayFileName);

                return true;
            }
            catch (Exception ex)
            {
                // Removes the partial file so a failed download leaves nothing half-written
                // behind.
                try { if (File.Exists(partPath)) File.Delete(partPath); } catch (Exception) {}
                error = "Download failed for " + displayFileName + ": " + ex.Message;
                return false;
            }
        }

        private bool ExtractZipSafe(BackgroundWorker bw, string zipPath, string destDir, int progressStart, int progressEnd, ref string error)
        {
            error = null;

            FileStream zipStream = null;
            ZipArchive za = null;

            try
            {
                zipStream = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                za = new ZipArchive(zipStream, ZipArchiveMode.Read, false);

                // Entries with an empty Name are directories, so only files form the denominator;
                // skipped launcher files still count, so the last per-file report may stay below
                // progressEnd until the final report.
                int fileCount = 0;
                foreach (ZipArchiveEntry entry in za.Entries)
                    if (!string.IsNullOrEmpty(entry.Name))
                        fileCount++;

                int filesProcessed = 0;
                Stopwatch progressTimer = Stopwatch.StartNew();
                // Starting one below the range forces a report for the first file.
                int lastExtractProgress = progressStart - 1;

                foreach (ZipArchiveEntry entry in za.Entries)
                {
                    // Skip launcher files
                    string normalized = NormalizeRelativePath(entry.FullName);
                    if (string.IsNullOrEmpty(normalized))
                        continue;

                    if (IsLauncherFile(normalized))
                        continue;  // Skip adding launcher update to avoid lock

                    // Path traversal protection
                    string destPath = Path.GetFullPath(Path.Combine(destDir, normalized));
                    
                    string destRoot = Path.GetFullPath(destDir);
                    if (!destRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        destRoot += Path.DirectorySeparatorChar;
                    
                    if (!destPath.StartsWith(destRoot, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Unsafe path in patch: " + entry.FullName);

                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        // Directory entry
                        Directory.CreateDirectory(destPath);
                    }
                    else
                    {
                        int extractProgress = progressStart;
                        if (fileCount > 0)
                            extractProgress = (int)((filesProcessed / (double)fileCount) * (progressEnd - progressStart)) + progressStart;

                        if (bw != null && bw.WorkerReportsProgress)
                        {
                            if (extractProgress != lastExtractProgress || progressTimer.ElapsedMilliseconds >= 100)
                            {
                                lastExtractProgress = extractProgress;
                                progressTimer.Restart();
                                bw.ReportProgress(Math.Max(progressStart, Math.Min(progressEnd, extractProgress)), "Extracting " + normalized);
                            }
                        }

                        Directory.CreateDirectory(Path.GetDirectoryName(destPath));

                        // Write to .new first, then replace
                        string tempOut = destPath + ".new";
                        if (File.Exists(tempOut))
                        {
                            PrepareDestinationFile(tempOut);
                            File.Delete(tempOut);
                        }

                        using (Stream inStream = entry.Open())
                        using (FileStream outStream = new FileStream(tempOut, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            inStream.CopyTo(outStream);
                            outStream.Flush(true);
                        }

                        // Clears read-only on the existing file so the delete below can succeed.
                        PrepareDestinationFile(destPath);

                        // Replace destination
                        if (File.Exists(destPath))
                            File.Delete(destPath);
                        File.Move(tempOut, destPath);

                        filesProcessed++;
                    }
                }

                if (bw != null && bw.WorkerReportsProgress)
                    bw.ReportProgress(progressEnd, "Extracted " + Path.GetFileName(zipPath));

                return true;
            }
            catch (Exception ex)
            {
                error = "Extract failed: " + ex.Message;
                return false;
            }
            finally
            {
                // The archive is disposed before its underlying stream is closed.
                if (za != null) za.Dispose();
                if (zipStream != null) zipStream.Close();
            }
        }

        /// <summary>
        /// A missing file is a no-op, and only the ReadOnly flag is cleared; other attributes are
        /// kept.
        /// </summary>
        private void PrepareDestinationFile(string path)
        {
            if (!File.Exists(path))
                return;

            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        }
    }
}
