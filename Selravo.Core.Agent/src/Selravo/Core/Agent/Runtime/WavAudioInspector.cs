namespace Selravo.Core.Agent.Runtime;

using Selravo.Core.Agent.Abstractions;

/// <summary>
/// Reads the playback duration of a WAV file by parsing its RIFF chunks directly, without depending
/// on any codec library — so the duration/length cap is enforced regardless of which transcription
/// engine is in use.
/// </summary>
internal static class WavAudioInspector
{
    /// <summary>
    /// The RIFF tag, the RIFF size field and the WAVE tag take 12 bytes, so chunk walking starts
    /// right after them.
    /// </summary>
    private const int MinHeaderLength = 12;

    /// <summary>Returns the duration in seconds of <paramref name="wav"/>, or throws <see cref="InvalidAudioException"/> if it isn't a readable WAV file.</summary>
    public static double GetDurationSeconds(byte[] wav)
    {
        if (wav.Length < MinHeaderLength || !HasAsciiTag(wav, 0, "RIFF") || !HasAsciiTag(wav, 8, "WAVE"))
        {
            throw new InvalidAudioException("Audio is not a valid WAV file (missing RIFF/WAVE header).");
        }

        var offset = MinHeaderLength;
        var byteRate = 0;
        var channels = 0;
        var bitsPerSample = 0;
        // -1 means no data chunk was found, because a data chunk of size zero is still valid.
        var dataSize = -1;

        // Every chunk header needs 8 bytes: a 4-byte ASCII id, then a 32-bit size read by
        // BitConverter in the machine's byte order.
        while (offset + 8 <= wav.Length)
        {
            var chunkId = System.Text.Encoding.ASCII.GetString(wav, offset, 4);
            var chunkSize = BitConverter.ToInt32(wav, offset + 4);
            var payloadStart = offset + 8;
            // A negative size or a payload that runs past the buffer ends the walk, and the checks
            // below decide on whatever was found before it.
            if (chunkSize < 0 || (long)payloadStart + chunkSize > wav.Length)
            {
                break;
            }

            if (chunkId == "fmt " && chunkSize >= 16)
            {
                channels = BitConverter.ToInt16(wav, payloadStart + 2);
                byteRate = BitConverter.ToInt32(wav, payloadStart + 4);
                bitsPerSample = BitConverter.ToInt16(wav, payloadStart + 14);
            }
            else if (chunkId == "data")
            {
                // The walk stops at data, so a fmt chunk only counts if it comes before data.
                dataSize = chunkSize;
                break;
            }

            // A chunk of size 9 takes 10 bytes, so the next header starts at payloadStart + 10.
            var next = (long)payloadStart + chunkSize + (chunkSize % 2); // chunks are word-aligned
            if (next > wav.Length)
            {
                break;
            }

            offset = (int)next;
        }

        if (byteRate <= 0 || channels <= 0 || bitsPerSample <= 0 || dataSize < 0)
        {
            throw new InvalidAudioException("Audio is not a valid WAV file (missing or malformed 'fmt '/'data' chunk).");
        }

        var bytesPerSecond = (double)byteRate;
        return bytesPerSecond > 0 ? dataSize / bytesPerSecond : 0;
    }

    private static bool HasAsciiTag(byte[] buffer, int offset, string tag) =>
        offset + 4 <= buffer.Length && System.Text.Encoding.ASCII.GetString(buffer, offset, 4) == tag;
}
