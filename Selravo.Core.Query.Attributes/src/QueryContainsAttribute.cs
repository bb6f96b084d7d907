using System;

namespace Selravo.Core.Query.Attributes;

/// <summary>
/// Marks a string property to be searched using 'contains' (%=) operator.
/// When a user queries fieldname:value, it performs a substring search.
///
/// Example:
/// - Property: public string RevisionLabel { get; set; }
/// - Query: revlabel:1A matches "1A", "2A", "Rev1A-3", etc.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class QueryContainsAttribute : Attribute
{
}
