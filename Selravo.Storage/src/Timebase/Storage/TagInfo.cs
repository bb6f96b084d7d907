/*
 * Describes one tag's metadata, serialized with MessagePack by integer key, and carries query
 * attributes that map search terms such as type, name, state or value onto its properties. The
 * Last* properties are filled at runtime, and TagValueFormatter reads UOM and Format to render
 * values.
 */
using MessagePack;
using System;
using System.Collections.Generic;
using Selravo.Core.Query.Attributes;

namespace Selravo.Storage
{
  /// <summary>
  /// The Key numbers fix the serialized layout. DataType uses Key 6 although it is declared before
  /// UOM, so position in the file follows the number rather than declaration order, and renumbering
  /// breaks existing files.
  /// </summary>
  [MessagePackObject]
  [QuerySort("name")]
  [QueryExample("is:active type:Instance name:Pump*", "Active instance tags starting with 'Pump'")]
  [QueryExample("value > 100 is:good", "Good quality tags with value over 100")]
  [QueryExample("fields[Site]:North* valueString:Running*", "Tags at North sites currently showing 'Running'")]
  public class TagInfo
  {

    /// <summary>
    /// The user and system aliases map to TagType values, so "type:user" matches Instance tags.
    /// </summary>
    [Key(0)]
    [QueryField("type")]
    [QueryAlias("user", TagType.Instance)]
    [QueryAlias("system", TagType.System)]
    [System.ComponentModel.DataAnnotations.Display(Name = "Tag type", Description = "Tag's type (User or System)")]
    public TagType Type { get; set; }

    [Key(1)]
    [QueryField("name")]
    [QueryContains]
    [System.ComponentModel.DataAnnotations.Display(Name = "Tagname", Description = "Tag's name")]
    public string Name { get; set; }

    [Key(2)]
    [QueryField("description")]
    [QueryContains]
    [System.ComponentModel.DataAnnotations.Display(Name = "Description", Description = "Tag's description")]
    public string Description { get; set; }

    [Key(3)]
    [QueryField("format")]
    [System.ComponentModel.DataAnnotations.Display(Name = "Format", Description = "Tag's value display format")]
    public string Format { get; set; }

    /// <summary>
    /// Data type of the tag's value (e.g. Double, Int, Boolean, String).
    /// </summary>
    [Key(6)]
    [QueryField("datatype")]
    [QueryAlias("double", "System.Double")]
    [QueryAlias("int", "System.Int32")]
    [QueryAlias("bool", "System.Boolean")]
    [QueryAlias("string", "System.String")]
    [System.ComponentModel.DataAnnotations.Display(Name = "DataType", Description = "Tag's data type (e.g. Double, Int, Boolean, String)")]
    public string DataType { get; set; } = typeof(double).ToString();

    /// <summary>
    /// When exactly keys 0 and 1 are present, TagValueFormatter treats the tag as boolean, so any
    /// nonzero value shows entry 1. With more entries, the value is converted to short and looked
    /// up, falling back to Format when there is no match.
    /// </summary>
    [Key(4)]
    [QueryField("uom")]
    [QueryDictionary("uom")]
    [System.ComponentModel.DataAnnotations.Display(Name = "UOM", Description = "Tag's unit of measure")]
    public Dictionary<short, string> UOM { get; set; }

    [Key(5)]
    [QueryField("fields")]
    [QueryDictionary("fields")]
    [System.ComponentModel.DataAnnotations.Display(Name = "Fields", Description = "Tag's metadata fields")]
    public Dictionary<string, string> Fields { get; set; }

    /// <summary>
    /// Null means active and -1 means deleted, per the aliases; other values have no alias here.
    /// </summary>
    [Key(7)]
    [QueryField("state")]
    [QueryAlias("active", (object)null)]     // null state means active
    [QueryAlias("deleted", (short)-1)]
    [System.ComponentModel.DataAnnotations.Display(Name = "State", Description = "Tags state")]
    public short? State { get; set; }

    // Last value fields, not persisted by MessagePack.
    [IgnoreMember]
    [QueryField("value")]
    [System.ComponentModel.DataAnnotations.Display(Name = "Last Value", Description = "Last known raw value")]
    public double? LastValue { get; set; }

    /// <summary>
    /// Holds the formatted counterpart of LastValue; like the other Last* members, it is null after
    /// deserialization until set at runtime.
    /// </summary>
    [IgnoreMember]
    [QueryField("valueString")]
    [System.ComponentModel.DataAnnotations.Display(Name = "Last String Value", Description = "Last known formatted value")]
    public string LastStringValue { get; set; }

    [IgnoreMember]
    [QueryField("quality")]
    [System.ComponentModel.DataAnnotations.Display(Name = "Last Quality", Description = "Last known raw quality")]
    public byte? LastQuality { get; set; }

    /// <summary>
    /// The aliases match the exact strings Good, Bad and Uncertain.
    /// </summary>
    [IgnoreMember]
    [QueryField("qualityString")]
    [QueryAlias("good", "Good")]
    [QueryAlias("bad", "Bad")]
    [QueryAlias("uncertain", "Uncertain")]
    [System.ComponentModel.DataAnnotations.Display(Name = "Last String Quality", Description = "Last known quality description")]
    public string LastStringQuality { get; set; }

    [IgnoreMember]
    [QueryField("timestamp")]
    [System.ComponentModel.DataAnnotations.Display(Name = "Last Known Timestamp", Description = "Timestamp of last known value")]
    public DateTime? LastTimestamp { get; set; }
  }
}
