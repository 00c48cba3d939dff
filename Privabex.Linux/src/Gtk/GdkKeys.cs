namespace Gdk;

/// <summary>
/// The keysyms the views name as Gdk.Key members; GirCore has them only as Gdk.Constants.KEY_*.
/// </summary>
internal static class Key
{
    public const uint Up = Constants.KEY_Up, Down = Constants.KEY_Down;
    public const uint KP_Up = Constants.KEY_KP_Up, KP_Down = Constants.KEY_KP_Down;
    public const uint Return = Constants.KEY_Return, KP_Enter = Constants.KEY_KP_Enter;
    public const uint Delete = Constants.KEY_Delete, KP_Delete = Constants.KEY_KP_Delete;
    public const uint BackSpace = Constants.KEY_BackSpace, Escape = Constants.KEY_Escape;
    public const uint Menu = Constants.KEY_Menu, F10 = Constants.KEY_F10, space = Constants.KEY_space;
    public const uint d = Constants.KEY_d, D = Constants.KEY_D, e = Constants.KEY_e, E = Constants.KEY_E;
}
