using System.Collections.Generic;
using System.Windows.Input;

namespace SmartAwake;

/// <summary>
/// RegisterHotKey values, and the turning of a captured key press into them and into text.
/// </summary>
public static class HotkeyUtil
{
    public const uint MOD_ALT = 0x0001;
    public const uint MOD_CONTROL = 0x0002;
    public const uint MOD_SHIFT = 0x0004;
    public const uint MOD_WIN = 0x0008;
    public const uint VK_M = 0x4D;

    /// <summary>False for a lone modifier key or a key pressed with no modifier.</summary>
    public static bool TryFromKeyPress(ModifierKeys modifiers, Key key, out uint mods, out uint vk)
    {
        mods = 0;
        vk = 0;
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
        {
            return false;
        }

        if (modifiers.HasFlag(ModifierKeys.Control)) mods |= MOD_CONTROL;
        if (modifiers.HasFlag(ModifierKeys.Alt)) mods |= MOD_ALT;
        if (modifiers.HasFlag(ModifierKeys.Shift)) mods |= MOD_SHIFT;
        if (modifiers.HasFlag(ModifierKeys.Windows)) mods |= MOD_WIN;
        vk = (uint)KeyInterop.VirtualKeyFromKey(key);
        return mods != 0 && vk != 0;
    }

    /// <summary>For example MOD_CONTROL | MOD_ALT with VK_M gives "Ctrl+Alt+M".</summary>
    public static string Format(uint mods, uint vk)
    {
        var parts = new List<string>();
        if ((mods & MOD_CONTROL) != 0) parts.Add("Ctrl");
        if ((mods & MOD_ALT) != 0) parts.Add("Alt");
        if ((mods & MOD_SHIFT) != 0) parts.Add("Shift");
        if ((mods & MOD_WIN) != 0) parts.Add("Win");
        parts.Add(KeyInterop.KeyFromVirtualKey((int)vk).ToString());
        return string.Join("+", parts);
    }
}
