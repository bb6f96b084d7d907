/*
 * Exposes a POST endpoint that takes a multipart audio upload, checks it, streams it to the
 * injected transcription service and returns the transcript with audio and processing durations.
 * Each known service exception becomes a matching problem result, and any other failure except
 * cancellation becomes a generic internal error.
 */
using Selravo.Core.Agent.Abstractions;
using Microsoft.AspNetCore.Mvc;

namespace Selravo.Core.Agent.Api;

internal static class AgentTranscriptionEndpoints
{
    private const string AudioContentTypePrefix = "audio/";

    public static void MapAgentTranscriptionEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGroup("/app/v1/agent")
            .WithGroupName("ui")
            .WithTags("Agent Transcription")
            .ExcludeFromDescription()
            .MapPost("/transcriptions", PostTranscription)
            .WithName("AgentTranscribeAudio")
            .WithSummary("Transcribe an uploaded WAV recording to text")
            .DisableAntiforgery();
    }

    private static async Task<IResult> PostTranscription(
        IFormFileCollection files,
        [FromServices] ITranscriptionService transcription,
        CancellationToken ct)
    {
        // Prefers the form part named "audio" and falls back to the first uploaded file. A request
        // with no files yields null and a bad request.
        var file = files["audio"] ?? files.FirstOrDefault();
        if (file is null || file.Length == 0)
            return AgentProblemResults.BadRequest("An audio file is required.");

        var contentType = file.ContentType;
        // Only the declared content type is checked, case-insensitively, so "Audio/WAV" passes and
        // "application/octet-stream" is rejected. The bytes themselves are not inspected here.
        if (string.IsNullOrWhiteSpace(contentType)
            || !contentType.StartsWith(AudioContentTypePrefix, StringComparison.OrdinalIgnoreCase))
            return AgentProblemResults.BadRequest(
                $"Unsupported content type '{contentType}'; an audio/* WAV upload is required.");

        await using var audioStream = file.OpenReadStream();
        try
        {
            var result = await transcription.TranscribeAsync(audioStream, ct);
            return Results.Ok(new TranscriptionResponse(
                result.Transcript, result.AudioDurationSeconds, result.ProcessingDurationMs));
        }
        catch (DictationUnavailableException ex)
        {
            return AgentProblemResults.ServiceUnavailable(ex.Message);
        }
        catch (TranscriptionBusyException ex)
        {
            return AgentProblemResults.ServiceUnavailable(ex.Message);
        }
        catch (AudioTooLargeException ex)
        {
            return AgentProblemResults.PayloadTooLarge(ex.Message);
        }
        catch (AudioTooLongException ex)
        {
            return AgentProblemResults.BadRequest(ex.Message);
        }
        catch (InvalidAudioException ex)
        {
            return AgentProblemResults.BadRequest(ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The exception detail is withheld from the caller. The filter lets
            // OperationCanceledException propagate instead of turning a cancelled request into an
            // error result.
            return AgentProblemResults.InternalError("Transcription failed unexpectedly.");
        }
    }
}
