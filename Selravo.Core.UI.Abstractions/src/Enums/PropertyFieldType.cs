namespace Selravo.Core.UI.Enums;

/// <summary>The editor a property panel renders for a field.</summary>
public enum PropertyFieldType
{
    Text,
    Number,
    Integer,
    Boolean,
    Select,
    Password,
    Url,
    Host,
    Port,
    Color,
    Folder,
    FilePath,
    ArrayText,
    Object,
    Array,
    JsonDescriptorPicker,
}
