using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mivatix.DESC.Client.Proxies.Upload;

[System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
[System.Flags]
public enum TeamMemberAccessLevel
{
    [System.Runtime.Serialization.EnumMemberAttribute(Value = @"Read")]
                [JsonStringEnumMemberName(@"Read")]
                Read = 1,

    [System.Runtime.Serialization.EnumMemberAttribute(Value = @"ReadWrite")]
                [JsonStringEnumMemberName(@"ReadWrite")]
                ReadWrite = 2,

    [System.Runtime.Serialization.EnumMemberAttribute(Value = @"Import")]
                [JsonStringEnumMemberName(@"Import")]
                Import = 4,

    [System.Runtime.Serialization.EnumMemberAttribute(Value = @"RequestExport")]
                [JsonStringEnumMemberName(@"RequestExport")]
                RequestExport = 8,

}
