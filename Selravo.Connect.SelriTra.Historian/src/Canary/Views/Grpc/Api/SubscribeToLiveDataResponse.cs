/*
 * Defines a protobuf message for a live-data subscription reply: a nested status message, an
 * integer extended status, and five maps that pair tag names or integer aliases with error text,
 * alias numbers or value-and-annotation data. Reading goes through Parser or MergeFrom, which
 * reaches InternalMergeFrom; that method reads one tag at a time and sends it to the matching
 * field. Writing goes through WriteTo, which reaches InternalWriteTo; it emits fields 1 to 7 in
 * order and then any unknown fields. CalculateSize follows that same order. Clone, Equals,
 * GetHashCode and MergeFrom each cover the same seven fields plus the unknown-field set.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Canary.Views.Grpc.Api {

  /// <summary>
  /// Message type whose serialization, equality and merging all work on the same seven fields.
  /// Fields the schema does not name are kept as raw data so they survive a read-then-write round
  /// trip.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class SubscribeToLiveDataResponse : pb::IMessage<SubscribeToLiveDataResponse>
      , pb::IBufferMessage
  {
    /// <summary>
    /// The factory gives the shared parser an empty instance, which it then fills through
    /// MergeFrom, so each parse starts from default values.
    /// </summary>
    private static readonly pb::MessageParser<SubscribeToLiveDataResponse> _parser = new pb::MessageParser<SubscribeToLiveDataResponse>(() => new SubscribeToLiveDataResponse());
    /// <summary>
    /// Stays null until InternalMergeFrom meets a tag it does not handle. When set, its contents
    /// are written back out and take part in Equals, GetHashCode and CalculateSize.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    public static pb::MessageParser<SubscribeToLiveDataResponse> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    public static pbr::MessageDescriptor Descriptor {
      // Index 26 selects this message's entry from the message types in the reflection descriptor,
      // so it must match this message's position in that list.
      get { return global::Canary.Views.Grpc.Api.CanaryViewsReflection.Descriptor.MessageTypes[26]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    /// <summary>
    /// The maps are readonly and created empty, so their accessors never return null. Callers
    /// change them in place because there is no setter.
    /// </summary>
    private readonly pbc::MapField<string, string> browseErrors_ = new pbc::MapField<string, string>();
    private readonly pbc::MapField<string, string> tagErrors_ = new pbc::MapField<string, string>();
    private readonly pbc::MapField<string, int> tagAliases_ = new pbc::MapField<string, int>();
    private readonly pbc::MapField<string, global::Canary.Views.Grpc.Api.TvqsAndAnnotations> tagsAndData_ = new pbc::MapField<string, global::Canary.Views.Grpc.Api.TvqsAndAnnotations>();
    private readonly pbc::MapField<int, global::Canary.Views.Grpc.Api.TvqsAndAnnotations> aliasesAndData_ = new pbc::MapField<int, global::Canary.Views.Grpc.Api.TvqsAndAnnotations>();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    public SubscribeToLiveDataResponse() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    public SubscribeToLiveDataResponse(SubscribeToLiveDataResponse other) : this() {
      // Status is cloned so the copy does not share the nested message with the source, and a null
      // Status stays null.
      status_ = other.status_ != null ? other.status_.Clone() : null;
      extendedStatus_ = other.extendedStatus_;
      browseErrors_ = other.browseErrors_.Clone();
      tagErrors_ = other.tagErrors_.Clone();
      tagAliases_ = other.tagAliases_.Clone();
      tagsAndData_ = other.tagsAndData_.Clone();
      aliasesAndData_ = other.aliasesAndData_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    public SubscribeToLiveDataResponse Clone() {
      return new SubscribeToLiveDataResponse(this);
    }

    /// <summary>Field number for the "status" field.</summary>
    public const int StatusFieldNumber = 1;
    private global::Canary.Views.Grpc.Common.ApiCallStatus status_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    public global::Canary.Views.Grpc.Common.ApiCallStatus Status {
      get { return status_; }
      set {
        status_ = value;
      }
    }

    /// <summary>Field number for the "extended_status" field.</summary>
    public const int ExtendedStatusFieldNumber = 2;
    private int extendedStatus_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    public int ExtendedStatus {
      get { return extendedStatus_; }
      set {
        extendedStatus_ = value;
      }
    }

    /// <summary>Field number for the "browse_errors" field.</summary>
    public const int BrowseErrorsFieldNumber = 3;
    /// <summary>
    /// Each entry is a small nested record with the key under tag 10 ((1 &lt;&lt; 3) | 2) and the
    /// value under tag 18 ((2 &lt;&lt; 3) | 2). The whole entry goes under tag 26, which is (3
    /// &lt;&lt; 3) | 2. Both key and value default to the empty string.
    /// </summary>
    private static readonly pbc::MapField<string, string>.Codec _map_browseErrors_codec
        = new pbc::MapField<string, string>.Codec(pb::FieldCodec.ForString(10, ""), pb::FieldCodec.ForString(18, ""), 26);
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    public pbc::MapField<string, string> BrowseErrors {
      get { return browseErrors_; }
    }

    /// <summary>Field number for the "tag_errors" field.</summary>
    public const int TagErrorsFieldNumber = 4;
    private static readonly pbc::MapField<string, string>.Codec _map_tagErrors_codec
        = new pbc::MapField<string, string>.Codec(pb::FieldCodec.ForString(10, ""), pb::FieldCodec.ForString(18, ""), 34);
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    public pbc::MapField<string, string> TagErrors {
      get { return tagErrors_; }
    }

    /// <summary>Field number for the "tag_aliases" field.</summary>
    public const int TagAliasesFieldNumber = 5;
    /// <summary>
    /// The value here is an int32 varint, so its tag is 16, which is (2 &lt;&lt; 3) | 0. The entry
    /// tag 42 is (5 &lt;&lt; 3) | 2.
    /// </summary>
    private static readonly pbc::MapField<string, int>.Codec _map_tagAliases_codec
        = new pbc::MapField<string, int>.Codec(pb::FieldCodec.ForString(10, ""), pb::FieldCodec.ForInt32(16, 0), 42);
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    public pbc::MapField<string, int> TagAliases {
      get { return tagAliases_; }
    }

    /// <summary>Field number for the "tags_and_data" field.</summary>
    public const int TagsAndDataFieldNumber = 6;
    private static readonly pbc::MapField<string, global::Canary.Views.Grpc.Api.TvqsAndAnnotations>.Codec _map_tagsAndData_codec
        = new pbc::MapField<string, global::Canary.Views.Grpc.Api.TvqsAndAnnotations>.Codec(pb::FieldCodec.ForString(10, ""), pb::FieldCodec.ForMessage(18, global::Canary.Views.Grpc.Api.TvqsAndAnnotations.Parser), 50);
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    public pbc::MapField<string, global::Canary.Views.Grpc.Api.TvqsAndAnnotations> TagsAndData {
      get { return tagsAndData_; }
    }

    /// <summary>Field number for the "aliases_and_data" field.</summary>
    public const int AliasesAndDataFieldNumber = 7;
    /// <summary>
    /// The key here is an int32 varint with tag 8, which is (1 &lt;&lt; 3) | 0. The message value
    /// uses tag 18, and the entry tag 58 is (7 &lt;&lt; 3) | 2.
    /// </summary>
    private static readonly pbc::MapField<int, global::Canary.Views.Grpc.Api.TvqsAndAnnotations>.Codec _map_aliasesAndData_codec
        = new pbc::MapField<int, global::Canary.Views.Grpc.Api.TvqsAndAnnotations>.Codec(pb::FieldCodec.ForInt32(8, 0), pb::FieldCodec.ForMessage(18, global::Canary.Views.Grpc.Api.TvqsAndAnnotations.Parser), 58);
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    public pbc::MapField<int, global::Canary.Views.Grpc.Api.TvqsAndAnnotations> AliasesAndData {
      get { return aliasesAndData_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    public override bool Equals(object other) {
      // A non-matching type makes the cast yield null, and the typed overload returns false for
      // null.
      return Equals(other as SubscribeToLiveDataResponse);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    public bool Equals(SubscribeToLiveDataResponse other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // object.Equals treats two null Status values as equal and a null against a non-null as
      // different.
      if (!object.Equals(Status, other.Status)) return false;
      if (ExtendedStatus != other.ExtendedStatus) return false;
      if (!BrowseErrors.Equals(other.BrowseErrors)) return false;
      if (!TagErrors.Equals(other.TagErrors)) return false;
      if (!TagAliases.Equals(other.TagAliases)) return false;
      if (!TagsAndData.Equals(other.TagsAndData)) return false;
      if (!AliasesAndData.Equals(other.AliasesAndData)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    public override int GetHashCode() {
      // The hash starts at 1 and XORs in each part. Status and ExtendedStatus count only when they
      // hold non-default values, the same rule serialization uses to skip them.
      int hash = 1;
      if (status_ != null) hash ^= Status.GetHashCode();
      if (ExtendedStatus != 0) hash ^= ExtendedStatus.GetHashCode();
      hash ^= BrowseErrors.GetHashCode();
      hash ^= TagErrors.GetHashCode();
      hash ^= TagAliases.GetHashCode();
      hash ^= TagsAndData.GetHashCode();
      hash ^= AliasesAndData.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage routes into InternalWriteTo below.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Status is written only when present. Tag 10 is (1 << 3) | 2, a length-delimited nested
      // message.
      if (status_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(Status);
      }
      // Zero is never written, so a reader cannot tell an explicit 0 from an absent field. Tag 16
      // is (2 << 3) | 0, a varint.
      if (ExtendedStatus != 0) {
        output.WriteRawTag(16);
        output.WriteInt32(ExtendedStatus);
      }
      browseErrors_.WriteTo(ref output, _map_browseErrors_codec);
      tagErrors_.WriteTo(ref output, _map_tagErrors_codec);
      tagAliases_.WriteTo(ref output, _map_tagAliases_codec);
      tagsAndData_.WriteTo(ref output, _map_tagsAndData_codec);
      aliasesAndData_.WriteTo(ref output, _map_aliasesAndData_codec);
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    public int CalculateSize() {
      int size = 0;
      if (status_ != null) {
        // One byte covers the tag because field numbers below 16 fit in a single-byte tag, and
        // ComputeMessageSize includes the length prefix. For example, ExtendedStatus 300 needs a
        // 2-byte varint, so that field adds 3 bytes.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Status);
      }
      if (ExtendedStatus != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(ExtendedStatus);
      }
      // Each map adds the bytes for every entry, including the entry tag and length, so an empty
      // map adds 0.
      size += browseErrors_.CalculateSize(_map_browseErrors_codec);
      size += tagErrors_.CalculateSize(_map_tagErrors_codec);
      size += tagAliases_.CalculateSize(_map_tagAliases_codec);
      size += tagsAndData_.CalculateSize(_map_tagsAndData_codec);
      size += aliasesAndData_.CalculateSize(_map_aliasesAndData_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    public void MergeFrom(SubscribeToLiveDataResponse other) {
      // Merging from null leaves this message unchanged.
      if (other == null) {
        return;
      }
      // The incoming Status is merged field by field into the existing instance, or into a new
      // one, rather than replacing it.
      if (other.status_ != null) {
        if (status_ == null) {
          Status = new global::Canary.Views.Grpc.Common.ApiCallStatus();
        }
        Status.MergeFrom(other.Status);
      }
      // A zero in the other message cannot clear a non-zero value here, because only non-zero
      // values are copied.
      if (other.ExtendedStatus != 0) {
        ExtendedStatus = other.ExtendedStatus;
      }
      // Entries from the other map are added, and an existing key takes the incoming value.
      browseErrors_.MergeFrom(other.browseErrors_);
      tagErrors_.MergeFrom(other.tagErrors_);
      tagAliases_.MergeFrom(other.tagAliases_);
      tagsAndData_.MergeFrom(other.tagsAndData_);
      aliasesAndData_.MergeFrom(other.aliasesAndData_);
      // Unknown fields from both messages are combined, so neither side's unrecognized data is
      // lost.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    public void MergeFrom(pb::CodedInputStream input) {
      // ReadRawMessage routes into InternalMergeFrom below.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // The low three bits of a tag give the wire type, and 4 marks an end-group. Returning here
      // leaves that tag for the enclosing reader.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Any tag not listed below is stored rather than dropped, so it can be written out
            // again.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Repeated occurrences of field 1 merge into the same Status instance instead of
            // replacing it.
            if (status_ == null) {
              Status = new global::Canary.Views.Grpc.Common.ApiCallStatus();
            }
            input.ReadMessage(Status);
            break;
          }
          case 16: {
            // If field 2 appears more than once, the last value read wins.
            ExtendedStatus = input.ReadInt32();
            break;
          }
          case 26: {
            // Each map entry arrives as its own tag-26 record, and AddEntriesFrom reads one entry
            // per record. A key that repeats keeps the later value.
            browseErrors_.AddEntriesFrom(ref input, _map_browseErrors_codec);
            break;
          }
          case 34: {
            tagErrors_.AddEntriesFrom(ref input, _map_tagErrors_codec);
            break;
          }
          case 42: {
            tagAliases_.AddEntriesFrom(ref input, _map_tagAliases_codec);
            break;
          }
          case 50: {
            tagsAndData_.AddEntriesFrom(ref input, _map_tagsAndData_codec);
            break;
          }
          case 58: {
            // Keys here are int32 aliases rather than strings, but entries are read the same way
            // as in the other maps.
            aliasesAndData_.AddEntriesFrom(ref input, _map_aliasesAndData_codec);
            break;
          }
        }
      }
    }
  }

}

#endregion
