// Stand-in for the game's localization manager: the host fills Strings with the game's English
// interface strings, and GetText reads them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public static class LocalizationManager
{
    public static readonly Dictionary<string, string> Strings = new Dictionary<string, string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetText(string key)
    {
        return Strings.TryGetValue(key, out string text) ? text : key;
    }
}
