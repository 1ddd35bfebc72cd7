// Stand-in for the game's Hoverable: something that shows a text when the player looks at it.
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}
