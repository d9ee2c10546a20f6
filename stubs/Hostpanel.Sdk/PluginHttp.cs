// A stand-in for the host's plugin SDK, which no registry serves: only the members the plugin
// calls, doing their work for real.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Hostpanel.Sdk.Plugins.Http
{
    /// <summary>The host's guard on a plugin's outgoing calls: bounded in time, host and size.</summary>
    public class PluginHttp
    {
        /// <summary>Sends the request; a transport failure or the timeout is a <see cref="PluginHttpException"/>.</summary>
        public async Task<HttpResponseMessage> SendAsync(HttpClient http, HttpRequestMessage request, TimeSpan timeout, CancellationToken ct)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            try
            {
                return await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            }
            catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException && !ct.IsCancellationRequested)
            {
                // The caller's own cancellation stays a cancellation; only the timeout is a failure.
                throw new PluginHttpException("The request failed or timed out.", e);
            }
        }

        /// <summary>Throws unless the answer, after any redirect, came from the scheme, host and port asked.</summary>
        public static void EnsureFinalHost(HttpResponseMessage response, Uri address)
        {
            var final = response.RequestMessage?.RequestUri;
            if (final is null || Uri.Compare(final, address, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new PluginHttpException("The answer came from another host than the one asked.");
            }
        }

        /// <summary>Reads the body, failing when it is longer than maxBytes or the timeout passes.</summary>
        public async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maxBytes, TimeSpan timeout, CancellationToken ct)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            try
            {
                await using var stream = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
                var body = new MemoryStream();
                var buffer = new byte[8192];
                int read;
                while ((read = await stream.ReadAsync(buffer, cts.Token).ConfigureAwait(false)) > 0)
                {
                    body.Write(buffer, 0, read);
                    if (body.Length > maxBytes)
                    {
                        throw new PluginHttpException("The answer is larger than allowed.");
                    }
                }

                return body.ToArray();
            }
            catch (Exception e) when (e is IOException || e is HttpRequestException || e is OperationCanceledException && !ct.IsCancellationRequested)
            {
                throw new PluginHttpException("The answer could not be read in time.", e);
            }
        }
    }
    /// <summary>A call the host's guard refused or could not complete.</summary>
    public class PluginHttpException : Exception
    {
        public PluginHttpException(string message, Exception? inner = null)
            : base(message, inner)
        {
        }
    }
}
