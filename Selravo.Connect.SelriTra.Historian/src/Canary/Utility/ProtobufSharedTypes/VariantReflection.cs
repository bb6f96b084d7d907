/*
 * Builds the protobuf file descriptor for variant.proto once, the first time the class is used. It
 * decodes embedded serialized descriptor bytes and links them to the well-known Timestamp
 * descriptor they depend on. It also binds the generated Variant and GrpcTvq classes and their
 * parsers to their property names. Code that needs reflection over these messages reads the result
 * through Descriptor.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Canary.Utility.ProtobufSharedTypes {

  /// <summary>Holder for reflection information generated from variant.proto</summary>
  public static partial class VariantReflection {

    #region Descriptor
    /// <summary>File descriptor for variant.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Reading this runs the static constructor first, so the field is already assigned.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only in the static constructor below.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// If decoding or building fails here, the exception surfaces as a TypeInitializationException
    /// on later use of the class.
    /// </summary>
    static VariantReflection() {
      // The Base64 pieces are joined, then decoded into the serialized descriptor.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Cg12YXJpYW50LnByb3RvEiRjYW5hcnkudXRpbGl0eS5wcm90b2J1Zl9zaGFy",
            "ZWRfdHlwZXMaH2dvb2dsZS9wcm90b2J1Zi90aW1lc3RhbXAucHJvdG8ioQIK",
            "B1ZhcmlhbnQSFAoKYm9vbF92YWx1ZRgBIAEoCEgAEg4KBGludDgYAiABKAVI",
            "ABIPCgVpbnQxNhgDIAEoBUgAEhUKC2ludDMyX3ZhbHVlGAQgASgFSAASFQoL",
            "aW50NjRfdmFsdWUYBSABKANIABIQCgZ1X2ludDgYBiABKA1IABIRCgd1X2lu",
            "dDE2GAcgASgNSAASEQoHdV9pbnQzMhgIIAEoDUgAEhEKB3VfaW50NjQYCSAB",
            "KARIABIVCgtmbG9hdF92YWx1ZRgKIAEoAkgAEhYKDGRvdWJsZV92YWx1ZRgL",
            "IAEoAUgAEhYKDHN0cmluZ192YWx1ZRgMIAEoCUgAEhcKDWRlY2ltYWxfdmFs",
            "dWUYDSABKAxIAEIGCgRraW5kIocBCgdHcnBjVHZxEi0KCXRpbWVzdGFtcBgB",
            "IAEoCzIaLmdvb2dsZS5wcm90b2J1Zi5UaW1lc3RhbXASPAoFdmFsdWUYAiAB",
            "KAsyLS5jYW5hcnkudXRpbGl0eS5wcm90b2J1Zl9zaGFyZWRfdHlwZXMuVmFy",
            "aWFudBIPCgdxdWFsaXR5GAMgASgNQiWqAiJDYW5hcnkuVXRpbGl0eS5Qcm90",
            "b2J1ZlNoYXJlZFR5cGVzYgZwcm90bzM="));
      // Property names follow field order for each message. Variant also names one oneof, Kind;
      // GrpcTvq has none.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Utility.ProtobufSharedTypes.Variant), global::Canary.Utility.ProtobufSharedTypes.Variant.Parser, new[]{ "BoolValue", "Int8", "Int16", "Int32Value", "Int64Value", "UInt8", "UInt16", "UInt32", "UInt64", "FloatValue", "DoubleValue", "StringValue", "DecimalValue" }, new[]{ "Kind" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Utility.ProtobufSharedTypes.GrpcTvq), global::Canary.Utility.ProtobufSharedTypes.GrpcTvq.Parser, new[]{ "Timestamp", "Value", "Quality" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
