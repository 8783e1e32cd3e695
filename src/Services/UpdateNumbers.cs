/*
 * Downloads the updates.txt manifest beside a given base address and turns it into a map from name
 * to revision. FetchAsync accepts only absolute http or https addresses, adds a time-based query
 * to get past caches, and reads the first two whitespace-separated fields of each line. Any
 * failure or bad address yields null, not an exception. Requests share one client with an
 * eight-second timeout.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Perfect_World_Launcher.Services
{
    /// <summary>
    /// Манифест оновлень лаунчера — <c>updates.txt</c> на сервері (щось на кшталт
    /// "4 UpdGui.bin", перший стовпець — РЕВIЗІЯ).
    /// </summary>
    internal static class UpdateNumbers
    {
        static readonly HttpClient Http = CreateClient();

        static HttpClient CreateClient()
        {
            var c = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = true,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip |
                                        System.Net.DecompressionMethods.Deflate
            });
            c.Timeout = TimeSpan.FromSeconds(8);
            c.DefaultRequestHeaders.UserAgent.ParseAdd("AldaTix/1.0");
            return c;
        }

        /// <summary>
        /// "&lt;revizia&gt; &lt;назва&gt;\n" — (назва → ревізія). Null означає, що сервер
        /// недоступний або адреса некоректна.
        /// </summary>
        public static async Task<Dictionary<string, int>> FetchAsync(string manifestUrl)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(manifestUrl)) return null;

                if (!Uri.TryCreate(manifestUrl.Trim(), UriKind.Absolute, out var baseUri) ||
                    (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps)) return null;
                var uri = new Uri(baseUri, "updates.txt");
                var text = await Http.GetStringAsync(uri.AbsoluteUri + "?t=" + DateTime.UtcNow.Ticks)
                    .ConfigureAwait(false);

                var map = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var line in text.Split('\n'))
                {
                    var t = line.Trim();
                    var p = t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length < 2) continue;
                    // Lines whose first field is not a positive integer are skipped, fields after
                    // the second are ignored, and a repeated name keeps its last revision.
                    if (int.TryParse(p[0], out var rev) && rev > 0) map[p[1]] = rev;
                }
                return map;
            }
            catch { return null; }
        }
    }
}
