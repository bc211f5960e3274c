/// <summary>
/// Holds a static callback and two time values as shared state.
/// </summary>
public class LuaProfilerUtil 
{
    public static System.Action luaProfile;
    public static float currentTime;
    public static float deltaTime;
}
