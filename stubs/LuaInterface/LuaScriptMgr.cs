// Stand-in for ulua's LuaScriptMgr over KeraLua: a Lua state with the standard libraries, the lib
// registration the wraps call and the pushing and reading of values. C# objects go to Lua as full
// userdata holding an id, with the metatable of their nearest registered type.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using KeraLua;
using UnityEngine;

namespace LuaInterface
{
    public class LuaScriptMgr
    {
        private class LibInfo
        {
            public Type baseType;
            public Dictionary<string, LuaField> fields = new Dictionary<string, LuaField>();
            public Dictionary<string, KeraLua.LuaFunction> methods = new Dictionary<string, KeraLua.LuaFunction>();
        }

        private static Dictionary<int, object> objects = new Dictionary<int, object>();
        private static int nextId = 0;
        private static Dictionary<Type, LibInfo> libs = new Dictionary<Type, LibInfo>();
        // Delegates handed to native code stay referenced here.
        private static List<KeraLua.LuaFunction> keep = new List<KeraLua.LuaFunction>();
        private Lua lua;
        // Given a C# function made by Wrap, gives the Lua function that Lua calls instead: it raises
        // an error where Wrap reports one, so no Lua error crosses a managed frame.
        private const string Trampoline = @"
            local f = ...
            local error = error
            local function check(ok, ...)
                if ok then
                    return ...
                end
                error((...), 0)
            end
            return function(...)
                return check(f(...))
            end";

        public LuaScriptMgr()
        {
            lua = new Lua(true);
            lua.LoadString(Trampoline);
            lua.SetField((int)LuaRegistry.Index, "ulua.trampoline");
            PushFunction(lua, Keep(Wrap(Print)));
            lua.SetGlobal("print");
            NewMetaTable(lua, typeof(object), new LuaMethod[0]);
        }

        public IntPtr L
        {
            get { return lua.Handle; }
        }

        // Runs a file; a Lua error is logged and gives null.
        public object[] DoFile(string fileName)
        {
            int top = lua.GetTop();
            if (lua.LoadFile(fileName) != LuaStatus.OK)
            {
                Debug.LogError(lua.ToString(-1));
                lua.SetTop(top);
                return null;
            }
            return Call(lua, top, 0);
        }

        // Calls the function above the arguments at top; its results, or null after logging a Lua error.
        internal static object[] Call(Lua lua, int top, int argCount)
        {
            if (lua.PCall(argCount, -1, 0) != LuaStatus.OK)
            {
                Debug.LogError(lua.ToString(-1));
                lua.SetTop(top);
                return null;
            }
            object[] results = new object[lua.GetTop() - top];
            for (int i = 0; i < results.Length; i++)
            {
                results[i] = GetVarObject(lua.Handle, top + 1 + i);
            }
            lua.SetTop(top);
            return results;
        }

        // A global table of the methods; its metatable, shared with the type's userdata, sends field
        // reads and writes to the getters and setters and holds the "__" entries.
        public static void RegisterLib(IntPtr L, string libName, Type t, LuaMethod[] regs, LuaField[] fields, Type baseType)
        {
            Lua lua = Lua.FromIntPtr(L);
            LibInfo info = new LibInfo();
            info.baseType = baseType;
            foreach (LuaField field in fields)
            {
                info.fields[field.name] = field;
            }
            libs[t] = info;
            lua.NewTable();
            foreach (LuaMethod method in regs)
            {
                if (!method.name.StartsWith("__"))
                {
                    info.methods[method.name] = Keep(Wrap(method.func));
                    PushFunction(lua, info.methods[method.name]);
                    lua.SetField(-2, method.name);
                }
            }
            NewMetaTable(lua, t, regs);
            lua.SetMetaTable(-2);
            lua.SetGlobal(libName);
        }

        private static void NewMetaTable(Lua lua, Type t, LuaMethod[] regs)
        {
            lua.NewMetaTable("ulua." + t.FullName);
            lua.PushBoolean(true);
            lua.SetField(-2, "__ulua");
            PushFunction(lua, Keep(Wrap(L => Index(L, t))));
            lua.SetField(-2, "__index");
            PushFunction(lua, Keep(Wrap(L => NewIndex(L, t))));
            lua.SetField(-2, "__newindex");
            // Collect raises nothing, and runs while a state closes: it goes without Wrap.
            lua.PushCFunction(Keep(Collect));
            lua.SetField(-2, "__gc");
            PushFunction(lua, Keep(Wrap(ToString)));
            lua.SetField(-2, "__tostring");
            foreach (LuaMethod method in regs)
            {
                if (method.name.StartsWith("__"))
                {
                    PushFunction(lua, Keep(Wrap(method.func)));
                    lua.SetField(-2, method.name);
                }
            }
        }

        private static KeraLua.LuaFunction Keep(KeraLua.LuaFunction func)
        {
            keep.Add(func);
            return func;
        }

        // The function's results follow true; a C# exception, luaL_error's among them, gives false and
        // its message instead, which the trampoline raises.
        private static KeraLua.LuaFunction Wrap(LuaCSFunction func)
        {
            return L =>
            {
                Lua lua = Lua.FromIntPtr(L);
                string error;
                try
                {
                    int count = func(L);
                    lua.PushBoolean(true);
                    lua.Insert(-count - 1);
                    return count + 1;
                }
                catch (LuaException e)
                {
                    error = e.Message;
                }
                catch (Exception e)
                {
                    error = e.GetType().Name + ": " + e.Message;
                }
                lua.PushBoolean(false);
                lua.PushString(error);
                return 2;
            };
        }

        // Pushes a function made by Wrap behind the trampoline.
        private static void PushFunction(Lua lua, KeraLua.LuaFunction func)
        {
            lua.GetField((int)LuaRegistry.Index, "ulua.trampoline");
            lua.PushCFunction(func);
            lua.Call(1, 1);
        }

        private static int Index(IntPtr L, Type t)
        {
            Lua lua = Lua.FromIntPtr(L);
            string key = lua.ToString(2, false);
            LuaField field;
            KeraLua.LuaFunction method;
            for (LibInfo info; key != null && t != null && libs.TryGetValue(t, out info); t = info.baseType)
            {
                if (info.fields.TryGetValue(key, out field))
                {
                    return field.getter(L);
                }
                if (info.methods.TryGetValue(key, out method))
                {
                    PushFunction(lua, method);
                    return 1;
                }
            }
            lua.PushNil();
            return 1;
        }

        private static int NewIndex(IntPtr L, Type t)
        {
            Lua lua = Lua.FromIntPtr(L);
            string key = lua.ToString(2, false);
            LuaField field;
            for (LibInfo info; key != null && t != null && libs.TryGetValue(t, out info); t = info.baseType)
            {
                if (info.fields.TryGetValue(key, out field) && field.setter != null)
                {
                    return field.setter(L);
                }
            }
            if (lua.Type(1) == LuaType.Table)
            {
                // Lua's rawset in a protected call: a nil key is an error.
                lua.GetGlobal("rawset");
                lua.Rotate(1, 1);
                ProtectedCall(lua, 3, 0);
                return 0;
            }
            return LuaDLL.luaL_error(L, "field or property " + key + " does not exist");
        }

        // Calls the function below its arguments; its error goes on as luaL_error's, not as a Lua error.
        private static void ProtectedCall(Lua lua, int argCount, int resultCount)
        {
            if (lua.PCall(argCount, resultCount, 0) != LuaStatus.OK)
            {
                LuaDLL.luaL_error(lua.Handle, lua.ToString(-1, false));
            }
        }

        // Straight to Lua's C API: this also runs while a state is closed by its finalizer, when
        // Lua.FromIntPtr no longer finds the state's object.
        [DllImport("lua54", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr lua_touserdata(IntPtr L, int index);

        private static int Collect(IntPtr L)
        {
            // The class table shares the metatable: it is not a userdata.
            IntPtr block = lua_touserdata(L, 1);
            if (block != IntPtr.Zero)
            {
                objects.Remove(Marshal.ReadInt32(block));
            }
            return 0;
        }

        private static int ToString(IntPtr L)
        {
            object o = GetLuaObject(L, 1);
            Lua.FromIntPtr(L).PushString(o == null ? "table" : o.ToString());
            return 1;
        }

        private static int Print(IntPtr L)
        {
            Lua lua = Lua.FromIntPtr(L);
            string line = "";
            for (int i = 1, top = lua.GetTop(); i <= top; i++)
            {
                // Lua's tostring in a protected call: an error of a __tostring becomes print's own.
                lua.GetGlobal("tostring");
                lua.PushCopy(i);
                ProtectedCall(lua, 1, 1);
                line += (i > 1 ? "\t" : "") + lua.ToString(-1, false);
                lua.Pop(1);
            }
            Debug.Log(line);
            return 0;
        }

        public static void PushObject(IntPtr L, object o)
        {
            Lua lua = Lua.FromIntPtr(L);
            if (o == null)
            {
                lua.PushNil();
                return;
            }
            // Each push makes a new id and userdata, so one object pushed twice gives two values
            // that Lua's == tells apart; ulua reuses the userdata it already made for that object.
            int id = ++nextId;
            objects[id] = o;
            Marshal.WriteInt32(lua.NewUserData(4), id);
            for (Type t = o.GetType(); lua.GetMetaTable("ulua." + t.FullName) == LuaType.Nil; t = t.BaseType)
            {
                lua.Pop(1);
            }
            lua.SetMetaTable(-2);
        }

        public static void Push(IntPtr L, Type t)
        {
            PushObject(L, t);
        }

        public static void Push(IntPtr L, Delegate d)
        {
            PushObject(L, d);
        }

        // A destroyed object goes to Lua as nil.
        public static void Push(IntPtr L, UnityEngine.Object o)
        {
            PushObject(L, o == null ? null : o);
        }

        public static void Push(IntPtr L, string s)
        {
            if (s == null)
            {
                Lua.FromIntPtr(L).PushNil();
            }
            else
            {
                Lua.FromIntPtr(L).PushString(s);
            }
        }

        public static void Push(IntPtr L, bool b)
        {
            Lua.FromIntPtr(L).PushBoolean(b);
        }

        public static void Push(IntPtr L, double d)
        {
            Lua.FromIntPtr(L).PushNumber(d);
        }

        // A table {x = , y = , z = }.
        public static void Push(IntPtr L, Vector3 v)
        {
            Lua lua = Lua.FromIntPtr(L);
            lua.NewTable();
            lua.PushNumber(v.x);
            lua.SetField(-2, "x");
            lua.PushNumber(v.y);
            lua.SetField(-2, "y");
            lua.PushNumber(v.z);
            lua.SetField(-2, "z");
        }

        // An array table, 1-based; null is nil.
        public static void PushArray(IntPtr L, Array array)
        {
            Lua lua = Lua.FromIntPtr(L);
            if (array == null)
            {
                lua.PushNil();
                return;
            }
            lua.NewTable();
            for (int i = 0; i < array.Length; i++)
            {
                PushVarObject(L, array.GetValue(i));
                lua.RawSetInteger(-2, i + 1);
            }
        }

        internal static void PushVarObject(IntPtr L, object o)
        {
            if (o is string)
            {
                Push(L, (string)o);
            }
            else if (o is bool)
            {
                Push(L, (bool)o);
            }
            else if (o is Vector3)
            {
                Push(L, (Vector3)o);
            }
            else if (o is Array)
            {
                PushArray(L, (Array)o);
            }
            else if (o is UnityEngine.Object)
            {
                Push(L, (UnityEngine.Object)o);
            }
            else if (o is IConvertible && !(o is Enum))
            {
                Push(L, Convert.ToDouble(o));
            }
            else
            {
                PushObject(L, o);
            }
        }

        internal static object GetVarObject(IntPtr L, int index)
        {
            Lua lua = Lua.FromIntPtr(L);
            switch (lua.Type(index))
            {
                case LuaType.Boolean:
                    return lua.ToBoolean(index);
                case LuaType.Number:
                    return lua.ToNumber(index);
                case LuaType.String:
                    return lua.ToString(index, false);
                case LuaType.Function:
                    return GetLuaFunction(L, index);
                default:
                    return GetLuaObject(L, index);
            }
        }

        // The C# object of a userdata made here, else null.
        public static object GetLuaObject(IntPtr L, int index)
        {
            Lua lua = Lua.FromIntPtr(L);
            if (lua.Type(index) != LuaType.UserData || lua.GetMetaField(index, "__ulua") == LuaType.Nil)
            {
                return null;
            }
            lua.Pop(1);
            object o;
            objects.TryGetValue(Marshal.ReadInt32(lua.ToUserData(index)), out o);
            return o;
        }

        public static object GetNetObject(IntPtr L, int index, Type t)
        {
            // t goes unchecked here; ulua raises a Lua error when the value is not a t.
            return GetLuaObject(L, index);
        }

        public static UnityEngine.Object GetUnityObject(IntPtr L, int index, Type t)
        {
            return GetLuaObject(L, index) as UnityEngine.Object;
        }

        public static object GetNetObjectSelf(IntPtr L, int index, string type)
        {
            object o = GetLuaObject(L, index);
            if (o == null)
            {
                LuaDLL.luaL_error(L, "expected " + type + " as self, call with ':'");
            }
            return o;
        }

        public static Type GetTypeObject(IntPtr L, int index)
        {
            Type t = GetLuaObject(L, index) as Type;
            if (t == null)
            {
                LuaDLL.luaL_error(L, "argument " + index + " is not a type");
            }
            return t;
        }

        public static string GetLuaString(IntPtr L, int index)
        {
            Lua lua = Lua.FromIntPtr(L);
            LuaType type = lua.Type(index);
            return type == LuaType.String || type == LuaType.Number ? lua.ToString(index, false) : null;
        }

        public static string GetString(IntPtr L, int index)
        {
            return GetLuaString(L, index);
        }

        public static bool GetBoolean(IntPtr L, int index)
        {
            return Lua.FromIntPtr(L).ToBoolean(index);
        }

        public static double GetNumber(IntPtr L, int index)
        {
            return Lua.FromIntPtr(L).ToNumber(index);
        }

        // A table's raw x, y and z; anything but a table is an error.
        public static Vector3 GetVector3(IntPtr L, int index)
        {
            Lua lua = Lua.FromIntPtr(L);
            if (lua.Type(index) != LuaType.Table)
            {
                LuaDLL.luaL_error(L, "invalid arguments to method");
            }
            index = lua.AbsIndex(index);
            float[] xyz = new float[3];
            string[] names = { "x", "y", "z" };
            for (int i = 0; i < 3; i++)
            {
                lua.PushString(names[i]);
                lua.RawGet(index);
                xyz[i] = (float)lua.ToNumber(-1);
                lua.Pop(1);
            }
            return new Vector3(xyz[0], xyz[1], xyz[2]);
        }

        // nil is null; anything but a table is an error.
        public static T[] GetArrayNumber<T>(IntPtr L, int index)
        {
            Lua lua = Lua.FromIntPtr(L);
            if (lua.Type(index) == LuaType.Nil)
            {
                return null;
            }
            if (lua.Type(index) != LuaType.Table)
            {
                LuaDLL.luaL_error(L, "invalid arguments to method");
            }
            T[] array = new T[lua.RawLen(index)];
            for (int i = 0; i < array.Length; i++)
            {
                lua.RawGetInteger(index, i + 1);
                array[i] = (T)Convert.ChangeType(lua.ToNumber(-1), typeof(T));
                lua.Pop(1);
            }
            return array;
        }

        public static LuaFunction GetLuaFunction(IntPtr L, int index)
        {
            Lua lua = Lua.FromIntPtr(L);
            lua.PushCopy(index);
            return new LuaFunction(lua.MainThread, lua.Ref(LuaRegistry.Index));
        }

        public static void CheckArgsCount(IntPtr L, int count)
        {
            int given = LuaDLL.lua_gettop(L);
            if (given != count)
            {
                LuaDLL.luaL_error(L, "no overload for method takes " + given + " arguments, expected " + count);
            }
        }
    }
}
