// Stand-in for ulua's LuaFunction: a Lua function kept in the registry, called from C#.
using System;
using KeraLua;
using UnityEngine;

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
            if (lua.PCall(args.Length, -1, 0) != LuaStatus.OK)
            {
                Debug.LogError(lua.ToString(-1));
                lua.SetTop(top);
                return null;
            }
            object[] results = new object[lua.GetTop() - top];
            for (int i = 0; i < results.Length; i++)
            {
                results[i] = LuaScriptMgr.GetVarObject(lua.Handle, top + 1 + i);
            }
            lua.SetTop(top);
            return results;
        }
    }
}
