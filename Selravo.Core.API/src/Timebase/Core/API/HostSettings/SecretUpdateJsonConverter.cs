using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Selravo.Core.API.HostSettings;

/// <summary>
/// JSON contract for <see cref="SecretUpdate"/> across the wire (the Auth panel's PATCH) and the
/// settings file: an absent field is <see cref="SecretUpdate.Keep"/>, an explicit JSON <c>null</c> is
/// <see cref="SecretUpdate.Clear"/>, a non-blank string is <see cref="SecretUpdate.Set"/>.
/// </summary>
public sealed class SecretUpdateJsonConverter : JsonConverter<SecretUpdate>
{
    // Without this the serializer never calls Read/Write on an explicit null, so a JSON null could not
    // mean "clear".
    public override bool HandleNull => true;

    public override SecretUpdate Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // An absent field never reaches this method, so whatever the reader sits on was present.
        return SecretUpdate.From(true, JsonNode.Parse(ref reader));
    }

    public override void Write(Utf8JsonWriter writer, SecretUpdate value, JsonSerializerOptions options)
    {
        switch (value.Change)
        {
            case SecretChange.Set:
                writer.WriteStringValue(value.Value);
                break;

            case SecretChange.Clear:
                writer.WriteNullValue();
                break;

            default:
                // A bare Keep is meant to be an ABSENT field, which a value write cannot express; a blank
                // string - the read of which is also Keep - is the closest honest write.
                writer.WriteStringValue("");
                break;
        }
    }
}
