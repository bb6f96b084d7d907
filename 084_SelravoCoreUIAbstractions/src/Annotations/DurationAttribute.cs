namespace Selravo.Core.UI.Annotations;

/// <summary>Edits the property as a duration.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class DurationAttribute : Attribute;
