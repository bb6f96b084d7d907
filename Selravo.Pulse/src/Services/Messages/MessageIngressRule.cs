using Selravo.Core.Domain.Abstractions;
using Selravo.Portal.Shared.Messages;
using Selravo.Pulse.Domain.Instances;
using Selravo.Pulse.Domain.Messages;

namespace Selravo.Pulse.Services.Messages;

/// <summary>
/// The rule a component message must pass at POST /api/messages before it is stored or broadcast.
/// </summary>
public static class MessageIngressRule
{
    /// <summary>The longest instance serial accepted.</summary>
    public const int MaxSerialLength = 64;

    /// <summary>The longest component name accepted.</summary>
    public const int MaxComponentLength = 64;

    /// <summary>
    /// Null when the payload passes; otherwise the failed result naming the first rule broken.
    /// </summary>
    /// <param name="payload">The received message.</param>
    /// <param name="pulseSerial">This Pulse's own serial.</param>
    public static Result? Check(MessagePayloadDto payload, string? pulseSerial)
    {
        if (string.IsNullOrWhiteSpace(payload.Product))
            return Result.Failure(MessageErrors.ProductRequired);

        if (string.IsNullOrWhiteSpace(payload.Component))
            return Result.Failure(MessageErrors.ComponentRequired);

        if (string.IsNullOrWhiteSpace(payload.Message))
            return Result.Failure(MessageErrors.TypeRequired);

        if (string.IsNullOrWhiteSpace(payload.Instance))
            return Result.Failure(MessageErrors.InstanceRequired);

        if (!IsWellFormed(payload.Instance, MaxSerialLength))
            return Result.Failure(MessageErrors.SerialMalformed(MaxSerialLength));

        if (!IsWellFormed(payload.Component, MaxComponentLength))
            return Result.Failure(MessageErrors.ComponentMalformed(MaxComponentLength));

        // A Pulse declares the components it fronts itself.
        if (string.Equals(payload.Message.Trim(), MessageTypes.LicenseDeployment, StringComparison.Ordinal))
            return Result.Failure(MessageErrors.DeploymentNotAccepted);

        // A Pulse, this one included, sends its own messages to the Portal directly.
        if (InstanceTypes.Parse(payload.Component) == InstanceTypes.Pulse
            || (!string.IsNullOrWhiteSpace(pulseSerial)
                && string.Equals(payload.Instance.Trim(), pulseSerial.Trim(), StringComparison.Ordinal)))
            return Result.Failure(MessageErrors.PulseMessageNotAccepted);

        return null;
    }

    private static bool IsWellFormed(string value, int maximumLength) =>
        value.Length <= maximumLength && !value.Any(char.IsControl);
}
