using System.Collections.Generic;

namespace Selravo.Atlas.Shared.Model;

/// <summary>Schema-level descriptor for an enumeration type, looked up by URI via ClrTypeRegistry.</summary>
public sealed record EnumTypeInfo(string Uri, string Label, string KeyType, IReadOnlyList<EnumMemberInfo> Members);

/// <summary>One named member of an enumeration: (Key, Name, Label). Key is the storage-token scalar (e.g. int or long); Name is the C# source/declaration token; Label is the human-readable display name.</summary>
public sealed record EnumMemberInfo(string Key, string Name, string Label);
