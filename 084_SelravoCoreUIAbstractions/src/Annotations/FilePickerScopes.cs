namespace Selravo.Core.UI.Annotations;

/// <summary>Which files a credential field's file picker offers.</summary>
public enum FilePickerScopes
{
    Any,
    PfxOrPem,
    PemKeyOnly,
}
