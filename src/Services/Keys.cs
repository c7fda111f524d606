namespace Quavimex.Services;

/// <summary>
/// Keys a global shortcut can use. Values are Win32 virtual-key codes: they are passed
/// straight to <c>RegisterHotKey</c>. Names follow the WPF/Avalonia spelling so that
/// <c>Enum.TryParse</c> accepts Avalonia <c>Key</c> names (A-Z, D0-D9, F1-F12).
/// </summary>
public enum Keys
{
    None = 0,

    Back = 8,
    Tab = 9,
    Enter = 13,
    Escape = 27,

    Space = 32,
    PageUp = 33,
    PageDown = 34,
    End = 35,
    Home = 36,
    Left = 37,
    Up = 38,
    Right = 39,
    Down = 40,

    Insert = 45,
    Delete = 46,

    /// <summary>
    /// D0-D9 and A-Z equal the ASCII codes of '0'-'9' and 'A'-'Z', as Win32 defines them.
    /// </summary>
    D0 = 48,
    D1 = 49,
    D2 = 50,
    D3 = 51,
    D4 = 52,
    D5 = 53,
    D6 = 54,
    D7 = 55,
    D8 = 56,
    D9 = 57,

    A = 65,
    B = 66,
    C = 67,
    D = 68,
    E = 69,
    F = 70,
    G = 71,
    H = 72,
    I = 73,
    J = 74,
    K = 75,
    L = 76,
    M = 77,
    N = 78,
    O = 79,
    P = 80,
    Q = 81,
    R = 82,
    S = 83,
    T = 84,
    U = 85,
    V = 86,
    W = 87,
    X = 88,
    Y = 89,
    Z = 90,

    F1 = 112,
    F2 = 113,
    F3 = 114,
    F4 = 115,
    F5 = 116,
    F6 = 117,
    F7 = 118,
    F8 = 119,
    F9 = 120,
    F10 = 121,
    F11 = 122,
    F12 = 123,

    /// <summary>
    /// Oem codes name physical keys whose characters depend on the keyboard layout; the names give
    /// the US-layout characters.
    /// </summary>
    OemSemicolon = 186,
    OemPlus = 187,
    OemComma = 188,
    OemMinus = 189,
    OemPeriod = 190,
    OemQuestion = 191,
    OemTilde = 192,

    OemOpenBrackets = 219,
    OemPipe = 220,
    OemCloseBrackets = 221,
    OemQuotes = 222
}
