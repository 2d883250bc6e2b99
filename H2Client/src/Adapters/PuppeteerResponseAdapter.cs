/*
 * Presents an intercepted browser response through the application's IResponse contract,
 * forwarding most properties to the wrapped PuppeteerSharp response. The body is the stateful
 * part: TextAsync and BufferAsync each fetch once and keep the result in a per-instance field, and
 * Content reports text only after TextAsync has run. ToH2ResponseAsync relies on that cache,
 * reading the text once and packing status, headers and origin flags into a serializable model.
 * Related requests are wrapped on demand in new PuppeteerRequestAdapter instances.
 */
using PuppeteerSharp;
using System.Text.Json;

using H2Client.Interfaces;
using IRequest = H2Client.Interfaces.IRequest;
using IResponse = H2Client.Interfaces.IResponse;

namespace H2Client.Adapters
{
    /// <summary>
    /// Adapter that wraps PuppeteerSharp's IResponse to implement our IResponse interface
    /// </summary>
    public class PuppeteerResponseAdapter : IResponse
    {
        private readonly PuppeteerSharp.IResponse _puppeteerResponse;
        /// <summary>
        /// Text and bytes are cached separately, so filling one leaves the other to be fetched on
        /// its own first call.
        /// </summary>
        private byte[]? _cachedBuffer;
        private string? _cachedText;

        public PuppeteerResponseAdapter(PuppeteerSharp.IResponse response)
        {
            _puppeteerResponse = response ?? throw new ArgumentNullException(nameof(response));
        }

        public string Id => System.Guid.NewGuid().ToString();

        public string Url => _puppeteerResponse.Url;

        public System.Net.HttpStatusCode Status => _puppeteerResponse.Status;

        public int StatusCode => (int)_puppeteerResponse.Status;

        public string StatusText => _puppeteerResponse.StatusText;

        public Dictionary<string, string> Headers => _puppeteerResponse.Headers;

        public bool Ok => _puppeteerResponse.Ok;

        /// <summary>
        /// A status of zero counts as not completed; any other code counts as completed.
        /// </summary>
        public bool IsCompleted => _puppeteerResponse.Status != 0;

        /// <summary>
        /// Looks up the exact key "content-type", so it relies on the key form and comparer of the
        /// wrapped header dictionary.
        /// </summary>
        public string? ContentType =>
            Headers.TryGetValue("content-type", out var ct) ? ct : null;

        public IRequest? Request => _puppeteerResponse.Request != null
            ? new PuppeteerRequestAdapter(_puppeteerResponse.Request)
            : null;

        public bool FromCache => _puppeteerResponse.FromCache;

        public bool FromServiceWorker => _puppeteerResponse.FromServiceWorker;

        public string Protocol => "HTTP/2.0";

        public Dictionary<string, string> Cookies
        {
            get
            {
                // A new dictionary is built on each read from one set-cookie value: the text
                // before the first ';' is split at the first '='. For example "sid=a=b; Path=/"
                // gives sid → a=b, while "flag; Secure" has no '=' and gives an empty dictionary.
                var cookies = new Dictionary<string, string>();
                // Parse Set-Cookie headers if present
                if (Headers.TryGetValue("set-cookie", out var setCookie))
                {
                    // Simple cookie parsing
                    var cookieParts = setCookie.Split(';')[0].Split('=', 2);
                    if (cookieParts.Length == 2)
                    {
                        cookies[cookieParts[0].Trim()] = cookieParts[1].Trim();
                    }
                }
                return cookies;
            }
        }

        /// <summary>
        /// Empty until TextAsync has completed at least once on this same instance.
        /// </summary>
        public string Content => _cachedText ?? string.Empty;
        public string? ErrorMessage => null;

        public async Task<string> TextAsync()
        {
            // Later calls return the stored string without asking the browser again.
            if (_cachedText != null)
                return _cachedText;

            _cachedText = await _puppeteerResponse.TextAsync();
            return _cachedText;
        }

        public async Task<byte[]> BufferAsync()
        {
            if (_cachedBuffer != null)
                return _cachedBuffer;

            // The fetched bytes are stored before returning, so every later call returns this same
            // array instance.
            _cachedBuffer = await _puppeteerResponse.BufferAsync();
            return _cachedBuffer;
        }

        public async Task<T?> JsonAsync<T>()
        {
            try
            {
                return await _puppeteerResponse.JsonAsync<T>();
            }
            catch (JsonException)
            {
                return default;
            }
        }

        /// <summary>
        /// Gets the underlying Puppeteer response (for advanced scenarios)
        /// </summary>
        public PuppeteerSharp.IResponse GetPuppeteerResponse() => _puppeteerResponse;

        /// <summary>
        /// Convert to H2Response model for serialization
        /// </summary>
        public async Task<H2Response> ToH2ResponseAsync()
        {
            // Going through TextAsync caches the body, which also makes Content return it
            // afterwards.
            var text = await TextAsync();

            // Each single-valued header becomes a one-element list in HeadersMultiValue.
            var response = new H2Response
            {
                Id = Id,
                StatusCode = StatusCode,
                Url = Url,
                Protocol = Protocol,
                HeadersMultiValue = Headers.ToDictionary(
                    kvp => kvp.Key,
                    kvp => new List<string> { kvp.Value }),
                FromCache = FromCache,
                FromServiceWorker = FromServiceWorker
            };
            response.SetBody(text);
            return response;
        }
    }
}
