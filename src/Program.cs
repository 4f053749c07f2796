/*
 * The start: stands in for the Unity scene and player. It creates the scene's root objects with the
 * controllers that no code creates or finds itself, and runs the player loop with the console.
 */
public static class Program
{
    public static void Main()
    {
    }
}
