/*
 * Defines the Sparkplug B data type codes as a protobuf enum, giving each numeric wire code a C#
 * name while OriginalName keeps the schema spelling. SparkplugSession writes the same numbers as
 * uint constants from SparkplugDataType, which match members here, such as Int32 = 3 and DateTime
 * = 13.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Org.Eclipse.Tahu.Protobuf {

  public enum DataType {
    /// <summary>
    /// Zero is the proto3 default, so a data type that was never set reads back as Unknown.
    /// </summary>
    [pbr::OriginalName("Unknown")] Unknown = 0,
    [pbr::OriginalName("Int8")] Int8 = 1,
    [pbr::OriginalName("Int16")] Int16 = 2,
    [pbr::OriginalName("Int32")] Int32 = 3,
    [pbr::OriginalName("Int64")] Int64 = 4,
    /// <summary>
    /// The C# name is Uint8 but the schema name is UInt8, so lookups by schema spelling need the
    /// attribute value.
    /// </summary>
    [pbr::OriginalName("UInt8")] Uint8 = 5,
    [pbr::OriginalName("UInt16")] Uint16 = 6,
    [pbr::OriginalName("UInt32")] Uint32 = 7,
    [pbr::OriginalName("UInt64")] Uint64 = 8,
    [pbr::OriginalName("Float")] Float = 9,
    /// <summary>
    /// Codes 22 to 34 are array forms of codes 1 to 13 in the same order, offset by 21: Int8 (1)
    /// becomes Int8Array (22).
    /// </summary>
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

}

#endregion Designer generated code
