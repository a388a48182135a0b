using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MidaLix.Services
{
    public static class SpeedTestService
    {
        // Large public test file; the download stops after 5 seconds or 12 MB,
        // whichever comes first.
        private const string DefaultTestUrl = "https://belbebex.example/download/BelbeBex.apk";

        /// <summary>The ICE_SPEEDTEST_URL environment variable overrides the test file.</summary>
        private static string TestUrl
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("ICE_SPEEDTEST_URL");
                return string.IsNullOrWhiteSpace(env) ? DefaultTestUrl : env.Trim();
            }
        }

        /// <summary>
        /// One shared client for every test; its 20 s timeout ends with the headers, so the stream
        /// reads below take the same bound from their own token.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

        /// <returns>Measured download speed in Mbps, or 0 if the test fails.</returns>
        public static async Task<double> MeasureMbpsAsync(CancellationToken ct = default)
        {
            try
            {
                using var bound = CancellationTokenSource.CreateLinkedTokenSource(ct);
                bound.CancelAfter(Http.Timeout);
                // ResponseHeadersRead returns once headers arrive, so the body is read and timed
                // here.
                using var resp = await Http.GetAsync(TestUrl, HttpCompletionOption.ResponseHeadersRead, ct);
                resp.EnsureSuccessStatusCode();

                using var stream = await resp.Content.ReadAsStreamAsync(bound.Token);
                var buffer = new byte[80 * 1024];
                long total = 0;
                const long cap = 12L * 1024 * 1024;
                // Started after the headers arrive, so connection and request time are left out of
                // the speed.
                var sw = Stopwatch.StartNew();

                int read;
                while ((read = await stream.ReadAsync(buffer, bound.Token)) > 0)
                {
                    total += read;
                    // Checked after each read, so total may go past 12 MiB by up to one 80 KiB
                    // buffer.
                    if (sw.Elapsed.TotalSeconds >= 5.0 || total >= cap) break;
                }
                sw.Stop();

                double sec = sw.Elapsed.TotalSeconds;
                if (sec <= 0 || total <= 0) return 0;
                // Bits over seconds in decimal megabits; e.g. 12,582,912 bytes in 4 s is about
                // 25.2 Mbps.
                return (total * 8.0) / sec / 1_000_000.0;
            }
            catch (Exception)
            {
                // Any failure, including cancellation or the 20 s timeout, reads as 0 Mbps.
                return 0;
            }
        }
    }
}
