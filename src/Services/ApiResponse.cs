using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PosDesk.Services;

/// <summary>
/// The ERP's reply envelope: Success is 1 on success, Message is "English / عربي", Data the payload
/// and Files the print files of a print call.
/// </summary>
public sealed class ApiResponse
{
    public int Success { get; set; }
    public string? Message { get; set; }
    public JToken? Data { get; set; }
    public JToken? Files { get; set; }

    /// <summary>
    /// The HTTP status of the reply, set by ApiClient rather than read from the body.
    /// </summary>
    [JsonIgnore]
    public int HttpStatus { get; set; }
}
