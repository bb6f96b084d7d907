#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbf = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
using st = global::System;
namespace Org.Eclipse.Tahu.Protobuf {

  /// <summary>Holder for reflection information generated from SPB.proto</summary>
  public static class SPBReflection {

    #region Descriptor
    /// <summary>
    /// Holds the built descriptor; only the static constructor assigns it. The runtime runs that
    /// constructor once, under its own lock, before any static member is used, so no lazy
    /// initialization or explicit locking is needed around this field.
    /// </summary>
    private static pbf::FileDescriptor descriptor;

    /// <summary>
    /// First access to this property triggers the static constructor, because the class declares
    /// one explicitly. The descriptor is therefore built on demand rather than at assembly load,
    /// and readers never observe a half-initialized value.
    /// </summary>
    public static pbf::FileDescriptor Descriptor {
      // Returns the cached instance, so every caller shares the same FileDescriptor object. If the
      // static constructor threw, this getter is never reached: each access to the class then
      // raises TypeInitializationException wrapping the original failure, and the error repeats on
      // every attempt.
      get { return descriptor; }
    }
    /// <summary>
    /// Order matters here: the bytes must be fully decoded before FromGeneratedCode runs, and the
    /// Any descriptor must already be available as a dependency. Any malformed data makes the whole
    /// class unusable for the rest of the process rather than yielding a partial descriptor.
    /// </summary>
    static SPBReflection() {
      // string.Concat joins the fragments into one base64 text before decoding, so where the text
      // is split carries no meaning; only the concatenated whole must be valid.
      // Convert.FromBase64String throws FormatException if the characters or padding are invalid,
      // and that exception ends type initialization.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CglTUEIucHJvdG8SGW9yZy5lY2xpcHNlLnRhaHUucHJvdG9idWYaGWdvb2ds",
            "ZS9wcm90b2J1Zi9hbnkucHJvdG8izRgKB1BheWxvYWQSEQoJdGltZXN0YW1w",
            "GAEgASgEEjoKB21ldHJpY3MYAiADKAsyKS5vcmcuZWNsaXBzZS50YWh1LnBy",
            "b3RvYnVmLlBheWxvYWQuTWV0cmljEhAKA3NlcRgDIAEoBEgAiAEBEgwKBHV1",
            "aWQYBCABKAkSDAoEYm9keRgFIAEoDBIlCgdkZXRhaWxzGAYgAygLMhQuZ29v",
            "Z2xlLnByb3RvYnVmLkFueRrjBAoIVGVtcGxhdGUSDwoHdmVyc2lvbhgBIAEo",
            "CRI6CgdtZXRyaWNzGAIgAygLMikub3JnLmVjbGlwc2UudGFodS5wcm90b2J1",
            "Zi5QYXlsb2FkLk1ldHJpYxJJCgpwYXJhbWV0ZXJzGAMgAygLMjUub3JnLmVj",
            "bGlwc2UudGFodS5wcm90b2J1Zi5QYXlsb2FkLlRlbXBsYXRlLlBhcmFtZXRl",
            "chIUCgx0ZW1wbGF0ZV9yZWYYBCABKAkSFQoNaXNfZGVmaW5pdGlvbhgFIAEo",
            "CBIlCgdkZXRhaWxzGAYgAygLMhQuZ29vZ2xlLnByb3RvYnVmLkFueRrqAgoJ",
            "UGFyYW1ldGVyEgwKBG5hbWUYASABKAkSDAoEdHlwZRgCIAEoDRITCglpbnRf",
            "dmFsdWUYAyABKA1IABIUCgpsb25nX3ZhbHVlGAQgASgESAASFQoLZmxvYXRf",
            "dmFsdWUYBSABKAJIABIWCgxkb3VibGVfdmFsdWUYBiABKAFIABIXCg1ib29s",
            "ZWFuX3ZhbHVlGAcgASgISAASFgoMc3RyaW5nX3ZhbHVlGAggASgJSAASaAoP",
            "ZXh0ZW5zaW9uX3ZhbHVlGAkgASgLMk0ub3JnLmVjbGlwc2UudGFodS5wcm90",
            "b2J1Zi5QYXlsb2FkLlRlbXBsYXRlLlBhcmFtZXRlci5QYXJhbWV0ZXJWYWx1",
            "ZUV4dGVuc2lvbkgAGkMKF1BhcmFtZXRlclZhbHVlRXh0ZW5zaW9uEigKCmV4",
            "dGVuc2lvbnMYASADKAsyFC5nb29nbGUucHJvdG9idWYuQW55QgcKBXZhbHVl",
            "Gu4ECgdEYXRhU2V0EhYKDm51bV9vZl9jb2x1bW5zGAEgASgEEg8KB2NvbHVt",
            "bnMYAiADKAkSDQoFdHlwZXMYAyADKA0SPAoEcm93cxgEIAMoCzIuLm9yZy5l",
            "Y2xpcHNlLnRhaHUucHJvdG9idWYuUGF5bG9hZC5EYXRhU2V0LlJvdxIlCgdk",
            "ZXRhaWxzGAUgAygLMhQuZ29vZ2xlLnByb3RvYnVmLkFueRrMAgoMRGF0YVNl",
            "dFZhbHVlEhMKCWludF92YWx1ZRgBIAEoDUgAEhQKCmxvbmdfdmFsdWUYAiAB",
            "KARIABIVCgtmbG9hdF92YWx1ZRgDIAEoAkgAEhYKDGRvdWJsZV92YWx1ZRgE",
            "IAEoAUgAEhcKDWJvb2xlYW5fdmFsdWUYBSABKAhIABIWCgxzdHJpbmdfdmFs",
            "dWUYBiABKAlIABJoCg9leHRlbnNpb25fdmFsdWUYByABKAsyTS5vcmcuZWNs",
            "aXBzZS50YWh1LnByb3RvYnVmLlBheWxvYWQuRGF0YVNldC5EYXRhU2V0VmFs",
            "dWUuRGF0YVNldFZhbHVlRXh0ZW5zaW9uSAAaPgoVRGF0YVNldFZhbHVlRXh0",
            "ZW5zaW9uEiUKB2RldGFpbHMYASADKAsyFC5nb29nbGUucHJvdG9idWYuQW55",
            "QgcKBXZhbHVlGncKA1JvdxJJCghlbGVtZW50cxgBIAMoCzI3Lm9yZy5lY2xp",
            "cHNlLnRhaHUucHJvdG9idWYuUGF5bG9hZC5EYXRhU2V0LkRhdGFTZXRWYWx1",
            "ZRIlCgdkZXRhaWxzGAIgAygLMhQuZ29vZ2xlLnByb3RvYnVmLkFueRqGBAoN",
            "UHJvcGVydHlWYWx1ZRIMCgR0eXBlGAEgASgNEg8KB2lzX251bGwYAiABKAgS",
            "EwoJaW50X3ZhbHVlGAMgASgNSAASFAoKbG9uZ192YWx1ZRgEIAEoBEgAEhUK",
            "C2Zsb2F0X3ZhbHVlGAUgASgCSAASFgoMZG91YmxlX3ZhbHVlGAYgASgBSAAS",
            "FwoNYm9vbGVhbl92YWx1ZRgHIAEoCEgAEhYKDHN0cmluZ192YWx1ZRgIIAEo",
            "CUgAEksKEXByb3BlcnR5c2V0X3ZhbHVlGAkgASgLMi4ub3JnLmVjbGlwc2Uu",
            "dGFodS5wcm90b2J1Zi5QYXlsb2FkLlByb3BlcnR5U2V0SAASUAoScHJvcGVy",
            "dHlzZXRzX3ZhbHVlGAogASgLMjIub3JnLmVjbGlwc2UudGFodS5wcm90b2J1",
            "Zi5QYXlsb2FkLlByb3BlcnR5U2V0TGlzdEgAEmIKD2V4dGVuc2lvbl92YWx1",
            "ZRgLIAEoCzJHLm9yZy5lY2xpcHNlLnRhaHUucHJvdG9idWYuUGF5bG9hZC5Q",
            "cm9wZXJ0eVZhbHVlLlByb3BlcnR5VmFsdWVFeHRlbnNpb25IABo/ChZQcm9w",
            "ZXJ0eVZhbHVlRXh0ZW5zaW9uEiUKB2RldGFpbHMYASADKAsyFC5nb29nbGUu",
            "cHJvdG9idWYuQW55QgcKBXZhbHVlGoQBCgtQcm9wZXJ0eVNldBIMCgRrZXlz",
            "GAEgAygJEkAKBnZhbHVlcxgCIAMoCzIwLm9yZy5lY2xpcHNlLnRhaHUucHJv",
            "dG9idWYuUGF5bG9hZC5Qcm9wZXJ0eVZhbHVlEiUKB2RldGFpbHMYAyADKAsy",
            "FC5nb29nbGUucHJvdG9idWYuQW55Gn0KD1Byb3BlcnR5U2V0TGlzdBJDCgtw",
            "cm9wZXJ0eXNldBgBIAMoCzIuLm9yZy5lY2xpcHNlLnRhaHUucHJvdG9idWYu",
            "UGF5bG9hZC5Qcm9wZXJ0eVNldBIlCgdkZXRhaWxzGAIgAygLMhQuZ29vZ2xl",
            "LnByb3RvYnVmLkFueRrBAQoITWV0YURhdGESFQoNaXNfbXVsdGlfcGFydBgB",
            "IAEoCBIUCgxjb250ZW50X3R5cGUYAiABKAkSDAoEc2l6ZRgDIAEoBBILCgNz",
            "ZXEYBCABKAQSEQoJZmlsZV9uYW1lGAUgASgJEhEKCWZpbGVfdHlwZRgGIAEo",
            "CRILCgNtZDUYByABKAkSEwoLZGVzY3JpcHRpb24YCCABKAkSJQoHZGV0YWls",
            "cxgJIAMoCzIULmdvb2dsZS5wcm90b2J1Zi5Bbnka6wUKBk1ldHJpYxIMCgRu",
            "YW1lGAEgASgJEhIKBWFsaWFzGAIgASgESAGIAQESEQoJdGltZXN0YW1wGAMg",
            "ASgEEhAKCGRhdGF0eXBlGAQgASgNEhUKDWlzX2hpc3RvcmljYWwYBSABKAgS",
            "FAoMaXNfdHJhbnNpZW50GAYgASgIEg8KB2lzX251bGwYByABKAgSPQoIbWV0",
            "YWRhdGEYCCABKAsyKy5vcmcuZWNsaXBzZS50YWh1LnByb3RvYnVmLlBheWxv",
            "YWQuTWV0YURhdGESQgoKcHJvcGVydGllcxgJIAEoCzIuLm9yZy5lY2xpcHNl",
            "LnRhaHUucHJvdG9idWYuUGF5bG9hZC5Qcm9wZXJ0eVNldBITCglpbnRfdmFs",
            "dWUYCiABKA1IABIUCgpsb25nX3ZhbHVlGAsgASgESAASFQoLZmxvYXRfdmFs",
            "dWUYDCABKAJIABIWCgxkb3VibGVfdmFsdWUYDSABKAFIABIXCg1ib29sZWFu",
            "X3ZhbHVlGA4gASgISAASFgoMc3RyaW5nX3ZhbHVlGA8gASgJSAASFQoLYnl0",
            "ZXNfdmFsdWUYECABKAxIABJDCg1kYXRhc2V0X3ZhbHVlGBEgASgLMioub3Jn",
            "LmVjbGlwc2UudGFodS5wcm90b2J1Zi5QYXlsb2FkLkRhdGFTZXRIABJFCg50",
            "ZW1wbGF0ZV92YWx1ZRgSIAEoCzIrLm9yZy5lY2xpcHNlLnRhaHUucHJvdG9i",
            "dWYuUGF5bG9hZC5UZW1wbGF0ZUgAElkKD2V4dGVuc2lvbl92YWx1ZRgTIAEo",
            "CzI+Lm9yZy5lY2xpcHNlLnRhaHUucHJvdG9idWYuUGF5bG9hZC5NZXRyaWMu",
            "TWV0cmljVmFsdWVFeHRlbnNpb25IABo9ChRNZXRyaWNWYWx1ZUV4dGVuc2lv",
            "bhIlCgdkZXRhaWxzGAEgAygLMhQuZ29vZ2xlLnByb3RvYnVmLkFueUIHCgV2",
            "YWx1ZUIICgZfYWxpYXNCBgoEX3NlcSryAwoIRGF0YVR5cGUSCwoHVW5rbm93",
            "bhAAEggKBEludDgQARIJCgVJbnQxNhACEgkKBUludDMyEAMSCQoFSW50NjQQ",
            "BBIJCgVVSW50OBAFEgoKBlVJbnQxNhAGEgoKBlVJbnQzMhAHEgoKBlVJbnQ2",
            "NBAIEgkKBUZsb2F0EAkSCgoGRG91YmxlEAoSCwoHQm9vbGVhbhALEgoKBlN0",
            "cmluZxAMEgwKCERhdGVUaW1lEA0SCAoEVGV4dBAOEggKBFVVSUQQDxILCgdE",
            "YXRhU2V0EBASCQoFQnl0ZXMQERIICgRGaWxlEBISDAoIVGVtcGxhdGUQExIP",
            "CgtQcm9wZXJ0eVNldBAUEhMKD1Byb3BlcnR5U2V0TGlzdBAVEg0KCUludDhB",
            "cnJheRAWEg4KCkludDE2QXJyYXkQFxIOCgpJbnQzMkFycmF5EBgSDgoKSW50",
            "NjRBcnJheRAZEg4KClVJbnQ4QXJyYXkQGhIPCgtVSW50MTZBcnJheRAbEg8K",
            "C1VJbnQzMkFycmF5EBwSDwoLVUludDY0QXJyYXkQHRIOCgpGbG9hdEFycmF5",
            "EB4SDwoLRG91YmxlQXJyYXkQHxIQCgxCb29sZWFuQXJyYXkQIBIPCgtTdHJp",
            "bmdBcnJheRAhEhEKDURhdGVUaW1lQXJyYXkQIkIsChlvcmcuZWNsaXBzZS50",
            "YWh1LnByb3RvYnVmQg9TcGFya3BsdWdCUHJvdG9iBnByb3RvMw=="));
      descriptor = pbf::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbf::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.AnyReflection.Descriptor, },
          new pbf::GeneratedClrTypeInfo(new[] {typeof(global::Org.Eclipse.Tahu.Protobuf.DataType), }, null, new pbf::GeneratedClrTypeInfo[] {
            new pbf::GeneratedClrTypeInfo(typeof(global::Org.Eclipse.Tahu.Protobuf.Payload), global::Org.Eclipse.Tahu.Protobuf.Payload.Parser, new[]{ "Timestamp", "Metrics", "Seq", "Uuid", "Body", "Details" }, new[]{ "Seq" }, null, null, new pbf::GeneratedClrTypeInfo[] { new pbf::GeneratedClrTypeInfo(typeof(global::Org.Eclipse.Tahu.Protobuf.Payload.Types.Template), global::Org.Eclipse.Tahu.Protobuf.Payload.Types.Template.Parser, new[]{ "Version", "Metrics", "Parameters", "TemplateRef", "IsDefinition", "Details" }, null, null, null, new pbf::GeneratedClrTypeInfo[] { new pbf::GeneratedClrTypeInfo(typeof(global::Org.Eclipse.Tahu.Protobuf.Payload.Types.Template.Types.Parameter), global::Org.Eclipse.Tahu.Protobuf.Payload.Types.Template.Types.Parameter.Parser, new[]{ "Name", "Type", "IntValue", "LongValue", "FloatValue", "DoubleValue", "BooleanValue", "StringValue", "ExtensionValue" }, new[]{ "Value" }, null, null, new pbf::GeneratedClrTypeInfo[] { new pbf::GeneratedClrTypeInfo(typeof(global::Org.Eclipse.Tahu.Protobuf.Payload.Types.Template.Types.Parameter.Types.ParameterValueExtension), global::Org.Eclipse.Tahu.Protobuf.Payload.Types.Template.Types.Parameter.Types.ParameterValueExtension.Parser, new[]{ "Extensions" }, null, null, null, null)})}),
            new pbf::GeneratedClrTypeInfo(typeof(global::Org.Eclipse.Tahu.Protobuf.Payload.Types.DataSet), global::Org.Eclipse.Tahu.Protobuf.Payload.Types.DataSet.Parser, new[]{ "NumOfColumns", "Columns", "Types_", "Rows", "Details" }, null, null, null, new pbf::GeneratedClrTypeInfo[] { new pbf::GeneratedClrTypeInfo(typeof(global::Org.Eclipse.Tahu.Protobuf.Payload.Types.DataSet.Types.DataSetValue), global::Org.Eclipse.Tahu.Protobuf.Payload.Types.DataSet.Types.DataSetValue.Parser, new[]{ "IntValue", "LongValue", "FloatValue", "DoubleValue", "BooleanValue", "StringValue", "ExtensionValue" }, new[]{ "Value" }, null, null, new pbf::GeneratedClrTypeInfo[] { new pbf::GeneratedClrTypeInfo(typeof(global::Org.Eclipse.Tahu.Protobuf.Payload.Types.DataSet.Types.DataSetValue.Types.DataSetValueExtension), global::Org.Eclipse.Tahu.Protobuf.Payload.Types.DataSet.Types.DataSetValue.Types.DataSetValueExtension.Parser, new[]{ "Details" }, null, null, null, null)}),
            new pbf::GeneratedClrTypeInfo(typeof(global::Org.Eclipse.Tahu.Protobuf.Payload.Types.DataSet.Types.Row), global::Org.Eclipse.Tahu.Protobuf.Payload.Types.DataSet.Types.Row.Parser, new[]{ "Elements", "Details" }, null, null, null, null)}),
            new pbf::GeneratedClrTypeInfo(typeof(global::Org.Eclipse.Tahu.Protobuf.Payload.Types.PropertyValue), global::Org.Eclipse.Tahu.Protobuf.Payload.Types.PropertyValue.Parser, new[]{ "Type", "IsNull", "IntValue", "LongValue", "FloatValue", "DoubleValue", "BooleanValue", "StringValue", "PropertysetValue", "PropertysetsValue", "ExtensionValue" }, new[]{ "Value" }, null, null, new pbf::GeneratedClrTypeInfo[] { new pbf::GeneratedClrTypeInfo(typeof(global::Org.Eclipse.Tahu.Protobuf.Payload.Types.PropertyValue.Types.PropertyValueExtension), global::Org.Eclipse.Tahu.Protobuf.Payload.Types.PropertyValue.Types.PropertyValueExtension.Parser, new[]{ "Details" }, null, null, null, null)}),
            new pbf::GeneratedClrTypeInfo(typeof(global::Org.Eclipse.Tahu.Protobuf.Payload.Types.PropertySet), global::Org.Eclipse.Tahu.Protobuf.Payload.Types.PropertySet.Parser, new[]{ "Keys", "Values", "Details" }, null, null, null, null),
            new pbf::GeneratedClrTypeInfo(typeof(global::Org.Eclipse.Tahu.Protobuf.Payload.Types.PropertySetList), global::Org.Eclipse.Tahu.Protobuf.Payload.Types.PropertySetList.Parser, new[]{ "Propertyset", "Details" }, null, null, null, null),
            new pbf::GeneratedClrTypeInfo(typeof(global::Org.Eclipse.Tahu.Protobuf.Payload.Types.MetaData), global::Org.Eclipse.Tahu.Protobuf.Payload.Types.MetaData.Parser, new[]{ "IsMultiPart", "ContentType", "Size", "Seq", "FileName", "FileType", "Md5", "Description", "Details" }, null, null, null, null),
            new pbf::GeneratedClrTypeInfo(typeof(global::Org.Eclipse.Tahu.Protobuf.Payload.Types.Metric), global::Org.Eclipse.Tahu.Protobuf.Payload.Types.Metric.Parser, new[]{ "Name", "Alias", "Timestamp", "Datatype", "IsHistorical", "IsTransient", "IsNull", "Metadata", "Properties", "IntValue", "LongValue", "FloatValue", "DoubleValue", "BooleanValue", "StringValue", "BytesValue", "DatasetValue", "TemplateValue", "ExtensionValue" }, new[]{ "Value", "Alias" }, null, null, new pbf::GeneratedClrTypeInfo[] { new pbf::GeneratedClrTypeInfo(typeof(global::Org.Eclipse.Tahu.Protobuf.Payload.Types.Metric.Types.MetricValueExtension), global::Org.Eclipse.Tahu.Protobuf.Payload.Types.Metric.Types.MetricValueExtension.Parser, new[]{ "Details" }, null, null, null, null)})
          })}));
    }
    #endregion
  }
}

#endregion Designer generated code
