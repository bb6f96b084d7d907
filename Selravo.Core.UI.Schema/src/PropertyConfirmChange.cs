namespace Selravo.Core.UI.Schema;

/// <summary>Asks the user to confirm before a field's value is switched.</summary>
public class PropertyConfirmChange
{
    /// <summary>The question shown before the change is applied.</summary>
    public string Message { get; set; } = string.Empty;
}
