/*
 * Sends JSON bodies or multipart file uploads to a remote API and wraps every outcome in a
 * MessageResponse. The public senders choose an endpoint and build the body, and PostJson
 * serializes objects before handing them to Post. Post builds the full URL from the configured
 * base and signs a string made of the method, a Unix timestamp, the client, the device and the
 * normalized URL using the configured secret. It then adds the signature and identity headers,
 * sends through one shared HttpClient, logs the reply and converts it. Any exception thrown on
 * that path becomes a failed response with status 500 instead of propagating to the caller.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using BriraRex.Analyzer.Service.Shared.ApiModels;
using BriraRex.Analyzer.Service.Shared.Settings;

namespace BriraRex.Analyzer.Service.Shared;

public class ApiClient
{
    private readonly ILogger<ApiClient> _logger;
    private readonly IOptionsMonitor<AnalyzerSettings> _config;

    /// <summary>
    /// Static, so every ApiClient instance shares one HttpClient and its connections.
    /// </summary>
    private static readonly HttpClient _httpClient = new HttpClient();

    /// <summary>
    /// These paths have no leading slash and are appended directly to ApiBaseUrl, so the base must
    /// end in "/" to produce a valid URL.
    /// </summary>
    private class Endpoints
    {
        public const string AuthToken = "v1/Auth/Token";
        public const string HealthCheck = "v1/analyze/clients";
        public const string DicomUpload = "v1/analyze/uploads";
        public const string LogsUpload = "v1/analyze/logs/bulk";
    }

    public ApiClient(ILogger<ApiClient> logger, IOptionsMonitor<AnalyzerSettings> config)
    {
        _config = config;
        _logger = logger;
        if (!_config.CurrentValue.ApiBaseUrl.EndsWith("/"))
        {
            _config.CurrentValue.ApiBaseUrl = _config.CurrentValue.ApiBaseUrl + "/";
        }
    }

    public async Task<MessageResponse<HealthResponse>> SendHealthCheck(HealthPayload payload)
    {
        return await PostJson<HealthResponse>(Endpoints.HealthCheck, payload);
    }

    public async Task<MessageResponse<string>> SendLogs(LogItemPayload[] payload)
    {
        return await PostJson<string>(Endpoints.LogsUpload, payload);
    }

    /// <summary>
    /// Sends the raw bytes as a single multipart field named "file" under the payload's file name,
    /// with a content type chosen from the extension.
    /// </summary>
    public async Task<MessageResponse<string>> SendDicomObject(DicomObjectPayload payload)
    {
        // Disposing the multipart content also disposes the ByteArrayContent added to it.
        using var content = new MultipartFormDataContent();

        var file = new ByteArrayContent(payload.FileContent);
        file.Headers.ContentType = MediaType(payload.FileName);
        content.Add(file, "file", payload.FileName);

        return await Post<string>(Endpoints.DicomUpload, content);
    }

    /// <summary>
    /// The extension is compared in lower case, so "scan.DCM" yields "dcm" and gets
    /// application/dicom. Any other extension, or none at all, gets application/octet-stream.
    /// </summary>
    private MediaTypeHeaderValue MediaType(string fileName)
    {
        var extension = Path.GetExtension(fileName).ToLower();
        if (extension.StartsWith('.'))
            extension = extension.Substring(1);

        if (extension == "dcm" || extension == "dicom")
            return new MediaTypeHeaderValue("application/dicom");

        return new MediaTypeHeaderValue("application/octet-stream");
    }

    private async Task<MessageResponse<T>> PostJson<T>(string endpoint, object payload)
    {
        // Uses camelCase property names and no indentation, so a property DeviceId is sent as
        // "deviceId".
        var json = JsonConvert.SerializeObject(payload, Formatting.None,
            new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
        using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

        return await Post<T>(endpoint, content);
    }

    private async Task<MessageResponse<T>> Post<T>(string endpoint, HttpContent content)
    {
        try
        {
            // The slash is checked again here because the options monitor can supply a fresh value
            // object after a configuration reload, and that object would not carry the
            // constructor's change.
            if (!_config.CurrentValue.ApiBaseUrl.EndsWith("/"))
            {
                _config.CurrentValue.ApiBaseUrl =
                    _config.CurrentValue.ApiBaseUrl + "/";
            }

            var deviceId = _config.CurrentValue.Authentication.DeviceId;
            var msg = new HttpRequestMessage()
            {
                Method = HttpMethod.Post,
                Content = content,
                RequestUri = new Uri(_config.CurrentValue.ApiBaseUrl + endpoint)
            };

            // Unix seconds; the same value goes into the signed string and into the zap-sig-date
            // header.
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            var sig = CryptoManager.HmacSHA256(
                $"METHOD POST:DATE {timestamp}:CLIENT {_config.CurrentValue.Authentication.ClientId}:DEVICE {deviceId}:SERVICE {msg.RequestUri.ToString().Replace("http://", "https://").ToLower()}",
                _config.CurrentValue.Authentication.Secret);

            msg.Headers.Authorization = new AuthenticationHeaderValue("ZAP-HMAC-SHA256", sig);
            msg.Headers.Add("zap-sig-date", timestamp.ToString());
            msg.Headers.Add("client-uid", _config.CurrentValue.Authentication.ClientId);
            msg.Headers.Add("device-uid", deviceId);

            // A non-success status does not throw; it reaches MakeMessageResponse and comes back
            // with Success false.
            var response = await _httpClient.SendAsync(msg);
            await LogResponse(response);
            return await MakeMessageResponse<T>(response);
        }
        catch (Exception ex)
        {
            // Covers failures in URI building, signing and sending, such as a network error. The
            // exception text is returned with status 500 and is not logged here.
            return new MessageResponse<T>()
            {
                Message = ex.Message,
                Success = false,
                StatusCode = HttpStatusCode.InternalServerError
            };
        }
    }

    /// <summary>
    /// Message always starts as the raw body. Data is filled only when the body is valid JSON and
    /// deserializes to T, so for T = string a body of "\"done\"" gives Data "done" while a bare
    /// done fails parsing and leaves Data null.
    /// </summary>
    private async Task<MessageResponse<T>> MakeMessageResponse<T>(HttpResponseMessage response)
    {
        var msg = await response.Content?.ReadAsStringAsync();
        var baseResponse = new MessageResponse<T>
        {
            Message = msg,
            StatusCode = response.StatusCode,
            Success = response.IsSuccessStatusCode
        };

        if (!string.IsNullOrWhiteSpace(msg))
        {
            try
            {
                // Try to parse the string.
                Newtonsoft.Json.Linq.JToken.Parse(msg);
                try
                {
                    baseResponse.Data = JsonConvert.DeserializeObject<T>(msg);
                }
                catch (Exception exp)
                {
                    // A body that is valid JSON but does not fit T keeps its status and Success,
                    // but its Message is replaced by the deserialization error.
                    baseResponse.Message = exp.Message;
                    // Continue processing the message as it is.
                }
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                //Exception in parsing json.
                // if not a valid payload, just treat it as a string.
            }
        }

        return baseResponse;
    }

    /// <summary>
    /// Both branches use event id 5001. SendAsync buffers the body by default, so reading it here
    /// still leaves it readable for MakeMessageResponse.
    /// </summary>
    private async Task LogResponse(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            _logger?.LogDebug(5001,
                $"HTTP {response.RequestMessage.Method} to {response.RequestMessage.RequestUri.AbsoluteUri} Successful. {response.StatusCode}");
        }
        else
        {
            _logger?.LogWarning(5001,
                $"HTTP {response.RequestMessage.Method} to {response.RequestMessage.RequestUri.AbsoluteUri} FAILED. {response.StatusCode} {response.ReasonPhrase}");
            _logger?.LogWarning(5001, "HTTP Response was:\n" + await response.Content?.ReadAsStringAsync());
        }
    }
}
