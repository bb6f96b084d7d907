namespace Selravo.Core.Agent.UiMap;

/// <summary>
/// One in-scope interactable element of a surface.
/// </summary>
/// <param name="Id">Element id, unique within its product.</param>
/// <param name="Component">Component type (Button, EditField, ListItem, …).</param>
/// <param name="Role">Framework-specific control role.</param>
/// <param name="Name">Visible label.</param>
/// <param name="Does">Behavior summary.</param>
/// <param name="Values">Allowed values, when enumerable.</param>
/// <param name="Requires">Ordinary preconditions; omit for optional actions.</param>
/// <param name="RequiredRole">Authority role the caller must carry for this element, when known.</param>
/// <param name="VerifiedIn">Scenario id that exercised it end-to-end.</param>
/// <param name="Repeated">True when identified from a representative rendered row.</param>
/// <param name="VisibleWhen">When the element is on screen, where that is not always.</param>
/// <param name="LocalOnly">True when the element works only on the machine the service runs on.</param>
/// <param name="MenuItems">The labels a menu element shows.</param>
public sealed record UiElement(
    string Id,
    string Product,
    string Route,
    string Component,
    string Role,
    string Name,
    string Does,
    string[]? Values = null,
    string? Requires = null,
    string? RequiredRole = null,
    string? VerifiedIn = null,
    bool Repeated = false,
    string? VisibleWhen = null,
    bool LocalOnly = false,
    string[]? MenuItems = null);
