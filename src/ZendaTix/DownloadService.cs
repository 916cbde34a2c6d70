/*
 * Streams a file from a URL to disk and reports progress after each written chunk, then compares
 * its SHA-256 with the expected hex string when one is given. Only the headers are awaited before
 * copying, so the body is written as it arrives rather than held in memory. If the hashes differ,
 * the file is deleted and InvalidDataException is thrown.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;

namespace ZendaTix;

sealed class DownloadService(HttpClient httpClient)
{
    public async Task DownloadAsync(string url, string path, string? sha256, IProgress<ProgressInfo> progress, CancellationToken cancellationToken)
    {
        using (HttpResponseMessage response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            // A missing Content-Length gives 0, which keeps the percent at 0 for the whole
            // download.
            long total = response.Content.Headers.ContentLength ?? 0;
            using Stream source = await response.Content.ReadAsStreamAsync();
            using FileStream target = File.Create(path);
            var buffer = new byte[81920];
            var clock = Stopwatch.StartNew();
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer, 0, read, cancellationToken);
                done += read;
                double percent = total > 0 ? done * 100.0 / total : 0;
                // The last value is average bytes per second since the start; the 0.001-second
                // floor avoids dividing by zero on the first chunk.
                progress.Report(new ProgressInfo("Downloading", percent, done, total, done / Math.Max(clock.Elapsed.TotalSeconds, 0.001)));
            }
        }

        if (string.IsNullOrWhiteSpace(sha256))
            return;

        string actual = await Task.Run(() =>
        {
            using var stream = File.OpenRead(path);
            using var hash = SHA256.Create();
            // This gives uppercase hex without dashes, and the comparison below ignores case, so a
            // lowercase expected hash still matches.
            return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "");
        }, cancellationToken);

        if (!string.Equals(actual, sha256!.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidDataException($"Checksum mismatch: the SHA-256 of {Path.GetFileName(path)} is not the expected one. The download was deleted.");
        }
    }
}
