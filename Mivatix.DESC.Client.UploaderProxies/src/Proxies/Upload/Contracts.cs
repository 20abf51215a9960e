using System.Text.Json.Serialization;

namespace Mivatix.DESC.Client.Proxies.Upload;

/// <summary>The envelope every upload API operation answers with.</summary>
[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
public partial class ApiResponse<T>
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("data")]
    public T? Data { get; set; }

    /// <summary>Why the server did not do it; null on success.</summary>
    [JsonPropertyName("error")]
    public ApiError? Error { get; set; }
}

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
public partial class ApiError
{
    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

/// <summary>RFC 7807 problem body of an error status.</summary>
[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
public partial class ProblemDetails : IProblemDetails
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = default!;

    [JsonPropertyName("title")]
    public string Title { get; set; } = default!;

    [JsonPropertyName("status")]
    public int? Status { get; set; }

    [JsonPropertyName("detail")]
    public string Detail { get; set; } = default!;

    [JsonPropertyName("instance")]
    public string Instance { get; set; } = default!;
}

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
public partial class Fileset
{
    /// <summary>The short id people know the fileset by.</summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = default!;

    [JsonPropertyName("filesetID")]
    public Guid FilesetID { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("owner")]
    public FilesetOwner? Owner { get; set; }
}

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
public partial class FilesetOwner
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }
}

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
public partial class AliasSettings
{
    [JsonPropertyName("filesetMoniker")]
    public string? FilesetMoniker { get; set; }

    [JsonPropertyName("requestMoniker")]
    public string? RequestMoniker { get; set; }
}

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
public partial class MaintenanceEvent
{
    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("startUtc")]
    public DateTimeOffset StartUtc { get; set; }

    [JsonPropertyName("endUtc")]
    public DateTimeOffset EndUtc { get; set; }
}
