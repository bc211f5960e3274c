// Stand-in for ulua's LuaFunction: a Lua function kept in the registry, called from C#.
using System;
using KeraLua;

namespace LuaInterface
{
    public class LuaFunction
    {
        private Lua lua;
        private int reference;

        internal LuaFunction(Lua lua, int reference)
        {
            this.lua = lua;
            this.reference = reference;
        }

        // Returns the function's results; a Lua error is logged and gives null.
        public object[] Call(params object[] args)
        {
            int top = lua.GetTop();
            lua.RawGetInteger(LuaRegistry.Index, reference);
            foreach (object arg in args)
            {
                LuaScriptMgr.PushVarObject(lua.Handle, arg);
            }
            return LuaScriptMgr.Call(lua, top, args.Length);
        }
    }
}
