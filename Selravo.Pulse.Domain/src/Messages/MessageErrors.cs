/*
 * Holds the validation errors for incoming messages. Fixed errors cover a missing product,
 * component, type or instance and refused deployment or Pulse messages, and two factories put a
 * maximum length into their text. Every error here has the Validation type.
 */
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Pulse.Domain.Messages;

public static class MessageErrors
{
    /// <summary>
    /// The limit appears in the text as given, so a maximum of 64 reads "must be at most 64
    /// characters"; one error covers Instance, Source and Target together.
    /// </summary>
    public static Error SerialMalformed(int maximumLength) => new Error(
        "Error.MessageSerialMalformed",
        $"Instance, Source and Target must be at most {maximumLength} characters and contain no control characters.",
        ErrorType.Validation);

    public static Error ComponentMalformed(int maximumLength) => new Error(
        "Error.MessageComponentMalformed",
        $"Component must be at most {maximumLength} characters and contain no control characters.",
        ErrorType.Validation);

    public static readonly Error ProductRequired = new Error(
        "Error.MessageProductRequired",
        "Product is required.",
        ErrorType.Validation);

    public static readonly Error ComponentRequired = new Error(
        "Error.MessageComponentRequired",
        "Component is required.",
        ErrorType.Validation);

    public static readonly Error TypeRequired = new Error(
        "Error.MessageTypeRequired",
        "Message type is required.",
        ErrorType.Validation);

    public static readonly Error InstanceRequired = new Error(
        "Error.MessageInstanceRequired",
        "Instance ID is required.",
        ErrorType.Validation);

    /// <summary>
    /// Each refusal has its own code, distinct from the required-field and malformed codes above.
    /// </summary>
    public static readonly Error DeploymentNotAccepted = new Error(
        "Error.MessageDeploymentNotAccepted",
        "License Deployment messages are not accepted here: Pulse declares the components it fronts itself.",
        ErrorType.Validation);

    public static readonly Error PulseMessageNotAccepted = new Error(
        "Error.MessagePulseNotAccepted",
        "Messages from a Pulse are not accepted here: Pulse sends its own messages to Portal directly.",
        ErrorType.Validation);
}
