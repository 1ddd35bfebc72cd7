// Stand-in for the game's SaveSystem and its session flags: what kind of session this is.
using System;

[Flags]
public enum SaveSystemSessionFlags { None = 0, WorldLoad = 1, WaitingForResetCheck = 2, Client = 4, InMemory = 8 }

public static class SaveSystem
{
    public static SaveSystemSessionFlags m_sessionFlags;

    // True when any of the given flags is set.
    public static bool HasSessionFlag(SaveSystemSessionFlags flags) => (m_sessionFlags & flags) != 0;
}
