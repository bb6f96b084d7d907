namespace Selravo.Core.UI.Annotations;

/// <summary>Keeps the property editable while the object holding it is disabled.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class AlwaysEnabledAttribute : Attribute;
