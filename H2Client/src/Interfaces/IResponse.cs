/*
 * Declares the response contract: status, headers, cookies and origin flags as properties, with
 * the body read through asynchronous text, byte and JSON methods. Content and ErrorMessage are
 * synchronous counterparts whose values depend on the implementation.
 */
namespace H2Client.Interfaces
{
    /// <summary>
    /// Represents an HTTP response
    /// </summary>
    public interface IResponse
    {
        string Id { get; }
        string Url { get; }
        System.Net.HttpStatusCode Status { get; }
        int StatusCode { get; }
        string StatusText { get; }
        Dictionary<string, string> Headers { get; }
        bool Ok { get; }
        bool IsCompleted { get; }
        string? ContentType { get; }
        IRequest? Request { get; }
        bool FromCache { get; }
        bool FromServiceWorker { get; }
        string Protocol { get; }
        Dictionary<string, string> Cookies { get; }
        string Content { get; }
        string? ErrorMessage { get; }

        Task<string> TextAsync();
        Task<byte[]> BufferAsync();
        Task<T?> JsonAsync<T>();
    }
}
