/*
 * Exposes an intercepted browser request through the application's IRequest contract, reading each
 * property from the wrapped PuppeteerSharp request on every access. RedirectChain and Response
 * wrap related objects in fresh adapters, and PuppeteerResponseAdapter links back the same way
 * through its Request property. The three interception calls, AbortAsync, ContinueAsync and
 * RespondAsync, turn application-side arguments into PuppeteerSharp types before forwarding them.
 * ToH2Request copies the readable fields into a serializable model.
 */
using PuppeteerSharp;

using H2Client.Interfaces;
using IRequest = H2Client.Interfaces.IRequest;
using IResponse = H2Client.Interfaces.IResponse;
using ResponseData = H2Client.Interfaces.ResponseData;

namespace H2Client.Adapters
{
    /// <summary>
    /// Adapter that wraps PuppeteerSharp's IRequest to implement our IRequest interface
    /// </summary>
    public class PuppeteerRequestAdapter : IRequest
    {
        private readonly PuppeteerSharp.IRequest _puppeteerRequest;

        public PuppeteerRequestAdapter(PuppeteerSharp.IRequest request)
        {
            // A null request is rejected here, so every member can dereference the wrapped request
            // without its own null check.
            _puppeteerRequest = request ?? throw new ArgumentNullException(nameof(request));
        }

        /// <summary>
        /// When the wrapped Id is null, a new GUID is generated and not stored, so each read in
        /// that case returns a different value.
        /// </summary>
        public string Id => _puppeteerRequest.Id ?? Guid.NewGuid().ToString();

        public string Url => _puppeteerRequest.Url;

        public string Method => _puppeteerRequest.Method.ToString();

        public Dictionary<string, string> Headers => _puppeteerRequest.Headers;

        public string? PostData => _puppeteerRequest.PostData;

        public bool HasPostData => _puppeteerRequest.HasPostData;

        public string? ResourceType => _puppeteerRequest.ResourceType.ToString();

        public bool IsNavigationRequest => _puppeteerRequest.IsNavigationRequest;

        /// <summary>
        /// Each hop is wrapped in a new adapter on every read, so repeated reads return distinct
        /// arrays and adapter instances.
        /// </summary>
        public IRequest[] RedirectChain => _puppeteerRequest.RedirectChain
            .Select(r => new PuppeteerRequestAdapter(r))
            .ToArray();

        /// <summary>
        /// A new response adapter is created on every read, so the body caches kept by
        /// PuppeteerResponseAdapter do not carry over between reads; keep one instance to reuse a
        /// fetched body.
        /// </summary>
        public IResponse? Response => _puppeteerRequest.Response != null
            ? new PuppeteerResponseAdapter(_puppeteerRequest.Response)
            : null;

        public string? FailureText => _puppeteerRequest.FailureText;

        public async Task AbortAsync(string? errorCode = null)
        {
            await _puppeteerRequest.AbortAsync(RequestAbortErrorCode.Failed);
        }

        public async Task ContinueAsync(ContinueRequestOverrides? overrides = null)
        {
            // Null overrides forward the request unchanged.
            if (overrides == null)
            {
                await _puppeteerRequest.ContinueAsync(null);
                return;
            }
            // Only non-null override fields are copied, and the other payload fields stay unset.
            var payload = new Payload();
            if(overrides.Url!=null)
            {
                payload.Url = overrides.Url;
            }

            if(overrides.Method!=null)
            {
                // Matching ignores case through ToUpper, and any name outside the seven listed
                // maps to GET; for example "patch" becomes Patch and "TRACE" becomes Get.
                payload.Method = overrides.Method.ToUpper() switch
                {
                    "GET" => HttpMethod.Get,
                    "POST" => HttpMethod.Post,
                    "PUT" => HttpMethod.Put,
                    "DELETE" => HttpMethod.Delete,
                    "PATCH" => HttpMethod.Patch,
                    "HEAD" => HttpMethod.Head,
                    "OPTIONS" => HttpMethod.Options,
                    _ => HttpMethod.Get
                };
            }

            if (overrides.PostData != null)
                payload.PostData = overrides.PostData;

            if (overrides.Headers != null)
                payload.Headers = overrides.Headers;

            await _puppeteerRequest.ContinueAsync(payload);
        }

        public async Task RespondAsync(ResponseData response)
        {
            // Status is cast directly from the numeric code, header values are boxed to object for
            // PuppeteerSharp's dictionary, and ContentType defaults to text/plain. BodyBytes takes
            // precedence over Body and goes to BodyData, which sends the bytes as they are;
            // otherwise Body is used, or an empty string when both are null.
            var puppeteerResponse = new PuppeteerSharp.ResponseData
            {
                Status = (System.Net.HttpStatusCode)response.Status,
                Headers = response.Headers != null
                    ? response.Headers.ToDictionary(kvp => kvp.Key, kvp => (object)kvp.Value)
                    : new Dictionary<string, object>(),
                ContentType = response.ContentType ?? "text/plain"
            };
            if (response.BodyBytes != null)
                puppeteerResponse.BodyData = response.BodyBytes;
            else
                puppeteerResponse.Body = response.Body ?? string.Empty;

            await _puppeteerRequest.RespondAsync(puppeteerResponse);
        }

        /// <summary>
        /// Gets the underlying Puppeteer request (for advanced scenarios)
        /// </summary>
        public PuppeteerSharp.IRequest GetPuppeteerRequest() => _puppeteerRequest;

        /// <summary>
        /// Convert to H2Request model for serialization
        /// </summary>
        public H2Request ToH2Request()
        {
            // Headers are copied into a new dictionary so the model does not share the instance
            // returned by Headers; RedirectChain, Response, HasPostData and FailureText are not
            // carried into the model.
            return new H2Request
            {
                Id = Id,
                Url = Url,
                Method = Method,
                Headers = new Dictionary<string, string>(Headers),
                PostData = PostData,
                ResourceType = ResourceType,
                IsNavigationRequest = IsNavigationRequest
            };
        }
    }
}
