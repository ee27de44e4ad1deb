/*
 * Generic API result wrapper holding a success flag, HTTP status, optional message and data.
 */
using System.Net;

namespace BriraRex.Analyzer.Service.Shared.ApiModels;

public class MessageResponse<T>
{
    public bool       Success    { get; set; }
    public HttpStatusCode StatusCode { get; set; }
    public string?     Message    { get; set; }
    public T?         Data       { get; set; }
}
