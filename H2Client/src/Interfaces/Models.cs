/*
 * The data that the request and response contracts take and give: changes for a continued request,
 * a custom response, and the serializable copies made by ToH2Request and ToH2ResponseAsync.
 */
using System.Text.Json.Serialization;

namespace H2Client.Interfaces
{
    /// <summary>
    /// Changes for ContinueAsync; a null member leaves that part of the request as it is.
    /// </summary>
    public class ContinueRequestOverrides
    {
        public string? Url { get; set; }
        public string? Method { get; set; }
        public string? PostData { get; set; }
        public Dictionary<string, string>? Headers { get; set; }
    }

    /// <summary>
    /// A response that RespondAsync sends instead of the server's.
    /// </summary>
    public class ResponseData
    {
        public int Status { get; set; } = 200;
        public Dictionary<string, string>? Headers { get; set; }
        public string? ContentType { get; set; }
        public string? Body { get; set; }
        public byte[]? BodyBytes { get; set; }
    }

    public class H2Request
    {
        public string Id { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public string Method { get; set; } = string.Empty;
        public Dictionary<string, string> Headers { get; set; } = new();
        public string? PostData { get; set; }
        public string? ResourceType { get; set; }
        public bool IsNavigationRequest { get; set; }
    }

    public class H2Response
    {
        public string Id { get; set; } = string.Empty;
        public int StatusCode { get; set; }
        public string Url { get; set; } = string.Empty;
        public string Protocol { get; set; } = string.Empty;
        public Dictionary<string, List<string>> HeadersMultiValue { get; set; } = new();
        public bool FromCache { get; set; }
        public bool FromServiceWorker { get; set; }
        [JsonInclude]
        public string? Body { get; private set; }

        public void SetBody(string body) => Body = body;
    }
}
