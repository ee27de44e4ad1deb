/*
 * One log record as it is sent to the server. EventUid and ParentEventUid are text identifiers.
 * Payload holds optional serialized error detail, and it is null when there is none.
 */
using System;
using Newtonsoft.Json.Linq;

namespace BriraRex.Analyzer.Service.Shared.ApiModels;

public class LogItemPayload
{
    public string      Source         { get; set; }
    public int         Level          { get; set; }
    public string      EventUid       { get; set; }
    public string?     ParentEventUid { get; set; }
    public DateTimeOffset CreatedAt   { get; set; }
    public string      Message        { get; set; }
    public string?     Payload        { get; set; }
}
