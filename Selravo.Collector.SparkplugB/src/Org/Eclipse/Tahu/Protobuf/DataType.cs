/*
 * Lists the Sparkplug B data type codes that a metric can carry, as a protobuf enum. The numbers
 * are the values sent on the wire. Each OriginalName attribute keeps the schema's spelling, such
 * as "UInt8", while the C# member uses protobuf casing, such as Uint8.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Org.Eclipse.Tahu.Protobuf {

  #region Enums
  /// <summary>
  /// https://github.com/eclipse/tahu/blob/master/sparkplug_b/sparkplug_b.proto
  /// </summary>
  public enum DataType {
    /// <summary>
    /// A protobuf enum field that is absent decodes as zero, so a metric with no declared type
    /// reads as Unknown.
    /// </summary>
    [pbr::OriginalName("Unknown")] Unknown = 0,
    [pbr::OriginalName("Int8")] Int8 = 1,
    [pbr::OriginalName("Int16")] Int16 = 2,
    [pbr::OriginalName("Int32")] Int32 = 3,
    [pbr::OriginalName("Int64")] Int64 = 4,
    /// <summary>
    /// Here the member name and the original name differ in casing. Text parsed or formatted by
    /// original name uses "UInt8", not "Uint8".
    /// </summary>
    [pbr::OriginalName("UInt8")] Uint8 = 5,
    [pbr::OriginalName("UInt16")] Uint16 = 6,
    [pbr::OriginalName("UInt32")] Uint32 = 7,
    [pbr::OriginalName("UInt64")] Uint64 = 8,
    [pbr::OriginalName("Float")] Float = 9,
    [pbr::OriginalName("Double")] Double = 10,
    [pbr::OriginalName("Boolean")] Boolean = 11,
    [pbr::OriginalName("String")] String = 12,
    [pbr::OriginalName("DateTime")] DateTime = 13,
    [pbr::OriginalName("Text")] Text = 14,
    [pbr::OriginalName("UUID")] Uuid = 15,
    [pbr::OriginalName("DataSet")] DataSet = 16,
    [pbr::OriginalName("Bytes")] Bytes = 17,
    [pbr::OriginalName("File")] File = 18,
    [pbr::OriginalName("Template")] Template = 19,
    [pbr::OriginalName("PropertySet")] PropertySet = 20,
    [pbr::OriginalName("PropertySetList")] PropertySetList = 21,
    /// <summary>
    /// The array variants follow the scalar codes, from 22 to 34. Senders and receivers agree on
    /// these numbers, so none can be renumbered.
    /// </summary>
    [pbr::OriginalName("Int8Array")] Int8Array = 22,
    [pbr::OriginalName("Int16Array")] Int16Array = 23,
    [pbr::OriginalName("Int32Array")] Int32Array = 24,
    [pbr::OriginalName("Int64Array")] Int64Array = 25,
    [pbr::OriginalName("UInt8Array")] Uint8Array = 26,
    [pbr::OriginalName("UInt16Array")] Uint16Array = 27,
    [pbr::OriginalName("UInt32Array")] Uint32Array = 28,
    [pbr::OriginalName("UInt64Array")] Uint64Array = 29,
    [pbr::OriginalName("FloatArray")] FloatArray = 30,
    [pbr::OriginalName("DoubleArray")] DoubleArray = 31,
    [pbr::OriginalName("BooleanArray")] BooleanArray = 32,
    [pbr::OriginalName("StringArray")] StringArray = 33,
    [pbr::OriginalName("DateTimeArray")] DateTimeArray = 34,
  }
  #endregion

}

#endregion Designer generated code
