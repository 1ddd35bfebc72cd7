// Stand-in for the game's ZDOVars: the hashed keys of values the game stores on ZDOs.
public static class ZDOVars
{
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_seed = "seed".GetStableHashCode();
    public static readonly int s_rooms = "rooms".GetStableHashCode();
    public static readonly int s_roomData = "roomData".GetStableHashCode();
}
