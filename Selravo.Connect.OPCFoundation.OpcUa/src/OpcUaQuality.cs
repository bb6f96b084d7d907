/*
 * Converts an OPC UA status code to a classic OPC quality byte. It first looks up the code with
 * its low 16 bits cleared, and if that fails it falls back on the code's severity.
 */
using System.Collections.Generic;
using Opc.Ua;

namespace Selravo.Connect.OPCFoundation.OpcUa;

/// <summary>
/// Maps OPC UA status codes to classic OPC quality bytes.
/// </summary>
public static class OpcUaQuality
{
    private static readonly Dictionary<uint, byte> Mapping = new()
    {
        { 0x00000000u, 192 },
        { 0x00960000u, 216 },
        { 0x40000000u, 64 },
        { 0x40950000u, 88 },
        { 0x40930000u, 80 },
        { 0x40940000u, 84 },
        { 0x40900000u, 68 },
        { 0x80000000u, 0 },
        { 0x80890000u, 4 },
        { 0x808A0000u, 8 },
        { 0x80310000u, 24 },
        { 0x808D0000u, 28 },
        { 0x808B0000u, 12 },
        { 0x808C0000u, 16 },
        { 0x80320000u, 32 },
    };

    public static int MapToOpcByte(uint statusCode)
    {
        // The mask keeps only the upper 16 bits, so 0x80890012 becomes 0x80890000 and maps to 4.
        if (Mapping.TryGetValue(statusCode & 0xFFFF0000u, out var quality))
        {
            return quality;
        }

        // Unlisted codes are classified by severity: good gives 192, uncertain gives 64, and
        // anything else gives 0.
        var status = new StatusCode(statusCode);
        if (StatusCode.IsGood(status))
        {
            return 192;
        }

        if (StatusCode.IsUncertain(status))
        {
            return 64;
        }

        return 0;
    }
}
