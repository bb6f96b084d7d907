namespace Selravo.Core.UI.Annotations;

/// <summary>Marks a settings type whose panel the UI draws with its own editor.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
public sealed class CustomPropertyEditorAttribute : Attribute
{
    /// <summary>Use the custom editor even where a generated panel would do.</summary>
    public bool AlwaysUseCustomEditor { get; set; }
}
