/*
 * Declares the request contract that interception handlers work with: read-only request details,
 * related requests and the response, and three ways to settle an intercepted request, which are
 * abort, continue with optional changes, or answer with a custom response.
 */
namespace H2Client.Interfaces
{
    /// <summary>
    /// Represents an HTTP request
    /// </summary>
    public interface IRequest
    {
        string Id { get; }
        string Url { get; }
        string Method { get; }
        Dictionary<string, string> Headers { get; }
        string? PostData { get; }
        bool HasPostData { get; }
        string? ResourceType { get; }
        bool IsNavigationRequest { get; }
        IRequest[] RedirectChain { get; }
        IResponse? Response { get; }
        string? FailureText { get; }

        Task AbortAsync(string? errorCode = null);
        Task ContinueAsync(ContinueRequestOverrides? overrides = null);
        Task RespondAsync(ResponseData response);
    }
}
