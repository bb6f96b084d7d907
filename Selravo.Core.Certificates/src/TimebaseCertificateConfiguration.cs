/*
 * Holds a certificate's file path, password, thumbprint and validity window. The password is left
 * out of JSON serialization and hidden from the debugger.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;

namespace Selravo.Core.Certificates;

public class SelravoCertificateConfiguration
{
    public required string Path { get; init; }
    
    [JsonIgnore]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public required string Password { get; init; }
    public required string Thumbprint { get; init; }
    
    public DateTime NotAfter { get; init; }
    public DateTime NotBefore { get; init; }
}
