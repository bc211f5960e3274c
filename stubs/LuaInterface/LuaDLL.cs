// Stand-in for ulua's LuaDLL and its types (LuaCSFunction, MonoPInvokeCallbackAttribute, LuaTypes,
// LuaException), over KeraLua's Lua 5.4.
using System;
using KeraLua;

namespace LuaInterface
{
    public delegate int LuaCSFunction(IntPtr L);

    [AttributeUsage(AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type)
        {
        }
    }

    // Lua's own type numbers.
    public enum LuaTypes
    {
        LUA_TNONE = -1,
        LUA_TNIL = 0,
        LUA_TBOOLEAN = 1,
        LUA_TLIGHTUSERDATA = 2,
        LUA_TNUMBER = 3,
        LUA_TSTRING = 4,
        LUA_TTABLE = 5,
        LUA_TFUNCTION = 6,
        LUA_TUSERDATA = 7,
        LUA_TTHREAD = 8
    }

    public class LuaDLL
    {
        public static int lua_gettop(IntPtr L)
        {
            return Lua.FromIntPtr(L).GetTop();
        }

        public static LuaTypes lua_type(IntPtr L, int index)
        {
            return (LuaTypes)(int)Lua.FromIntPtr(L).Type(index);
        }

        // Raises a Lua error; it does not return. It throws: LuaScriptMgr's trampoline raises it in
        // Lua, since a Lua error must not long-jump over managed frames.
        public static int luaL_error(IntPtr L, string message)
        {
            throw new LuaException(message);
        }
    }

    // A Lua error raised from C#, its message as it reaches Lua.
    internal class LuaException : Exception
    {
        public LuaException(string message) : base(message)
        {
        }
    }
}
