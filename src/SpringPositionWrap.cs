/*
 * Exposes the SpringPosition component to Lua scripts through the LuaInterface bridge. Register
 * builds one table of callable functions and one table of getter and setter pairs, then hands both
 * to LuaScriptMgr.RegisterLib with MonoBehaviour as the base type. Each callback reads its
 * arguments from the Lua stack by position and returns how many values it pushed back. Instance
 * accessors take the receiver from slot 1, and setters take the new value from slot 3. The current
 * member is static, so its accessors never read a receiver.
 */
using System;
using UnityEngine;
using LuaInterface;

public class SpringPositionWrap
{
	/// <summary>
	/// Cached once and pushed back to Lua by GetClassType.
	/// </summary>
	private static Type classType = typeof(SpringPosition);
	public static void Register(System.IntPtr L)
	{
		// Each entry binds a Lua-visible name to a callback. "__eq" is the Lua metamethod name for
		// ==, so Lua equality on these objects runs Lua_Eq.
		LuaMethod[] regs = new LuaMethod[]{
			new LuaMethod("Begin", Begin),
			new LuaMethod("New", _CreateSpringPosition),
			new LuaMethod("GetClassType", GetClassType),
			new LuaMethod("__eq", Lua_Eq)
		};

		// Each field pairs a getter with a setter under the name Lua code uses for that member.
		LuaField[] fields = new LuaField[]{
			new LuaField("current", get_current, set_current),
			new LuaField("target", get_target, set_target),
			new LuaField("strength", get_strength, set_strength),
			new LuaField("worldSpace", get_worldSpace, set_worldSpace),
			new LuaField("ignoreTimeScale", get_ignoreTimeScale, set_ignoreTimeScale),
			new LuaField("updateScrollView", get_updateScrollView, set_updateScrollView),
			new LuaField("onFinished", get_onFinished, set_onFinished),
			new LuaField("callWhenFinished", get_callWhenFinished, set_callWhenFinished),
		};

		// Registers the library under the name "SpringPosition". Passing MonoBehaviour as the base
		// type lets the registered library name that type as its parent.
		LuaScriptMgr.RegisterLib(L, "SpringPosition", typeof(SpringPosition), regs, fields, typeof(MonoBehaviour));
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	private static int _CreateSpringPosition(System.IntPtr L)
	{
		// Lua code cannot construct this type with New; this callback only raises a Lua error.
		// Begin is the registered function that returns a component.
		LuaDLL.luaL_error(L, "SpringPosition class does not have a constructor function");
		return 0;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	private static int GetClassType(System.IntPtr L)
	{
		LuaScriptMgr.Push(L, SpringPositionWrap.classType);
		// The return count of 1 tells Lua that one value, the Type, was pushed.
		return 1;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	private static int get_current(System.IntPtr L)
	{
		// Reads the static current, so it needs no receiver or null check, unlike the instance
		// getters below.
		LuaScriptMgr.Push(L, SpringPosition.current);
		return 1;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	private static int get_target(System.IntPtr L)
	{
		// Slot 1 holds the object being indexed, and the cast to SpringPosition assumes the
		// wrapped value is that type.
		object o = LuaScriptMgr.GetLuaObject(L, 1);
		SpringPosition obj = (SpringPosition)o;
		
		// The error text depends on what was at slot 1. A plain Lua table means the member name
		// was looked up on something that is not a component. Any other value is reported as
		// indexing nil.
		if (obj == null)
		{
			LuaTypes t = LuaDLL.lua_type(L, 1);
			
			if (t == LuaTypes.LUA_TTABLE)
				LuaDLL.luaL_error(L, "unknown member name target");
			else
				LuaDLL.luaL_error(L, "attempt to index target on a nil value");
		}
		
		LuaScriptMgr.Push(L, obj.target);
		return 1;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	private static int get_strength(System.IntPtr L)
	{
		object o = LuaScriptMgr.GetLuaObject(L, 1);
		SpringPosition obj = (SpringPosition)o;
		
		if (obj == null)
		{
			LuaTypes t = LuaDLL.lua_type(L, 1);
			
			if (t == LuaTypes.LUA_TTABLE)
				LuaDLL.luaL_error(L, "unknown member name strength");
			else
				LuaDLL.luaL_error(L, "attempt to index strength on a nil value");
		}
		
		LuaScriptMgr.Push(L, obj.strength);
		return 1;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	private static int get_worldSpace(System.IntPtr L)
	{
		object o = LuaScriptMgr.GetLuaObject(L, 1);
		SpringPosition obj = (SpringPosition)o;
		
		if (obj == null)
		{
			LuaTypes t = LuaDLL.lua_type(L, 1);
			
			if (t == LuaTypes.LUA_TTABLE)
				LuaDLL.luaL_error(L, "unknown member name worldSpace");
			else
				LuaDLL.luaL_error(L, "attempt to index worldSpace on a nil value");
		}
		
		LuaScriptMgr.Push(L, obj.worldSpace);
		return 1;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	private static int get_ignoreTimeScale(System.IntPtr L)
	{
		object o = LuaScriptMgr.GetLuaObject(L, 1);
		SpringPosition obj = (SpringPosition)o;
		
		if (obj == null)
		{
			LuaTypes t = LuaDLL.lua_type(L, 1);
			
			if (t == LuaTypes.LUA_TTABLE)
				LuaDLL.luaL_error(L, "unknown member name ignoreTimeScale");
			else
				LuaDLL.luaL_error(L, "attempt to index ignoreTimeScale on a nil value");
		}
		
		LuaScriptMgr.Push(L, obj.ignoreTimeScale);
		return 1;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	private static int get_updateScrollView(System.IntPtr L)
	{
		object o = LuaScriptMgr.GetLuaObject(L, 1);
		SpringPosition obj = (SpringPosition)o;
		
		if (obj == null)
		{
			LuaTypes t = LuaDLL.lua_type(L, 1);
			
			if (t == LuaTypes.LUA_TTABLE)
				LuaDLL.luaL_error(L, "unknown member name updateScrollView");
			else
				LuaDLL.luaL_error(L, "attempt to index updateScrollView on a nil value");
		}
		
		LuaScriptMgr.Push(L, obj.updateScrollView);
		return 1;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	private static int get_onFinished(System.IntPtr L)
	{
		object o = LuaScriptMgr.GetLuaObject(L, 1);
		SpringPosition obj = (SpringPosition)o;
		
		if (obj == null)
		{
			LuaTypes t = LuaDLL.lua_type(L, 1);
			
			if (t == LuaTypes.LUA_TTABLE)
				LuaDLL.luaL_error(L, "unknown member name onFinished");
			else
				LuaDLL.luaL_error(L, "attempt to index onFinished on a nil value");
		}
		
		// The cast gives the onFinished value the static type Delegate for the Push call.
		LuaScriptMgr.Push(L, (Delegate)obj.onFinished);
		return 1;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	private static int get_callWhenFinished(System.IntPtr L)
	{
		object o = LuaScriptMgr.GetLuaObject(L, 1);
		SpringPosition obj = (SpringPosition)o;
		
		if (obj == null)
		{
			LuaTypes t = LuaDLL.lua_type(L, 1);
			
			if (t == LuaTypes.LUA_TTABLE)
				LuaDLL.luaL_error(L, "unknown member name callWhenFinished");
			else
				LuaDLL.luaL_error(L, "attempt to index callWhenFinished on a nil value");
		}
		
		LuaScriptMgr.Push(L, obj.callWhenFinished);
		return 1;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	private static int set_current(System.IntPtr L)
	{
		// Lua passes the receiver, the key and the value to a setter, so the value sits at slot 3.
		// Slot 1 is ignored here because current is static.
		SpringPosition.current = (SpringPosition)LuaScriptMgr.GetUnityObject(L, 3, typeof(SpringPosition));
		return 0;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	private static int set_target(System.IntPtr L)
	{
		object o = LuaScriptMgr.GetLuaObject(L, 1);
		SpringPosition obj = (SpringPosition)o;
		
		if (obj == null)
		{
			LuaTypes t = LuaDLL.lua_type(L, 1);
			
			if (t == LuaTypes.LUA_TTABLE)
				LuaDLL.luaL_error(L, "unknown member name target");
			else
				LuaDLL.luaL_error(L, "attempt to index target on a nil value");
		}
		
		// The new value is read from slot 3, after the receiver and the key.
		obj.target = LuaScriptMgr.GetVector3(L, 3);
		return 0;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	private static int set_strength(System.IntPtr L)
	{
		object o = LuaScriptMgr.GetLuaObject(L, 1);
		SpringPosition obj = (SpringPosition)o;
		
		if (obj == null)
		{
			LuaTypes t = LuaDLL.lua_type(L, 1);
			
			if (t == LuaTypes.LUA_TTABLE)
				LuaDLL.luaL_error(L, "unknown member name strength");
			else
				LuaDLL.luaL_error(L, "attempt to index strength on a nil value");
		}
		
		// Lua numbers arrive as double and are narrowed to float here, so some precision can be
		// lost.
		obj.strength = (float)LuaScriptMgr.GetNumber(L, 3);
		return 0;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	private static int set_worldSpace(System.IntPtr L)
	{
		object o = LuaScriptMgr.GetLuaObject(L, 1);
		SpringPosition obj = (SpringPosition)o;
		
		if (obj == null)
		{
			LuaTypes t = LuaDLL.lua_type(L, 1);
			
			if (t == LuaTypes.LUA_TTABLE)
				LuaDLL.luaL_error(L, "unknown member name worldSpace");
			else
				LuaDLL.luaL_error(L, "attempt to index worldSpace on a nil value");
		}
		
		// The new value is read from slot 3 as a boolean.
		obj.worldSpace = LuaScriptMgr.GetBoolean(L, 3);
		return 0;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	private static int set_ignoreTimeScale(System.IntPtr L)
	{
		object o = LuaScriptMgr.GetLuaObject(L, 1);
		SpringPosition obj = (SpringPosition)o;
		
		if (obj == null)
		{
			LuaTypes t = LuaDLL.lua_type(L, 1);
			
			if (t == LuaTypes.LUA_TTABLE)
				LuaDLL.luaL_error(L, "unknown member name ignoreTimeScale");
			else
				LuaDLL.luaL_error(L, "attempt to index ignoreTimeScale on a nil value");
		}
		
		obj.ignoreTimeScale = LuaScriptMgr.GetBoolean(L, 3);
		return 0;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	private static int set_updateScrollView(System.IntPtr L)
	{
		object o = LuaScriptMgr.GetLuaObject(L, 1);
		SpringPosition obj = (SpringPosition)o;
		
		if (obj == null)
		{
			LuaTypes t = LuaDLL.lua_type(L, 1);
			
			if (t == LuaTypes.LUA_TTABLE)
				LuaDLL.luaL_error(L, "unknown member name updateScrollView");
			else
				LuaDLL.luaL_error(L, "attempt to index updateScrollView on a nil value");
		}
		
		obj.updateScrollView = LuaScriptMgr.GetBoolean(L, 3);
		return 0;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	private static int set_onFinished(System.IntPtr L)
	{
		object o = LuaScriptMgr.GetLuaObject(L, 1);
		SpringPosition obj = (SpringPosition)o;
		
		if (obj == null)
		{
			LuaTypes t = LuaDLL.lua_type(L, 1);
			
			if (t == LuaTypes.LUA_TTABLE)
				LuaDLL.luaL_error(L, "unknown member name onFinished");
			else
				LuaDLL.luaL_error(L, "attempt to index onFinished on a nil value");
		}
		
		// Two kinds of value are accepted. A Lua function is wrapped, and any other value is
		// fetched as a .NET SpringPosition.OnFinished delegate.
		LuaTypes funcType = LuaDLL.lua_type(L, 3);
		
		if (funcType != LuaTypes.LUA_TFUNCTION)
		{
			 // Reached when slot 3 is not a Lua function, for example a delegate created on the C#
			 // side.
			 obj.onFinished = (SpringPosition.OnFinished)LuaScriptMgr.GetNetObject(L, 3, typeof(SpringPosition.OnFinished));
		}
		else
		{
			// The LuaFunction reference is captured by the closure below, so it stays alive as
			// long as obj.onFinished holds the closure.
			LuaFunction func = LuaScriptMgr.GetLuaFunction(L, 3);
			// The wrapper matches the parameterless delegate. It calls the Lua function with no
			// arguments and ignores any results.
			obj.onFinished = () =>
			{
				func.Call();
			};
		}
		
		return 0;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	private static int set_callWhenFinished(System.IntPtr L)
	{
		object o = LuaScriptMgr.GetLuaObject(L, 1);
		SpringPosition obj = (SpringPosition)o;
		
		if (obj == null)
		{
			LuaTypes t = LuaDLL.lua_type(L, 1);
			
			if (t == LuaTypes.LUA_TTABLE)
				LuaDLL.luaL_error(L, "unknown member name callWhenFinished");
			else
				LuaDLL.luaL_error(L, "attempt to index callWhenFinished on a nil value");
		}
		
		// The value is stored as a string, as read from slot 3.
		obj.callWhenFinished = LuaScriptMgr.GetString(L, 3);
		return 0;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	private static int Begin(System.IntPtr L)
	{
		// Requires exactly three arguments: a GameObject, a Vector3 and a number. Unlike the
		// property callbacks, there is no receiver at slot 1.
		LuaScriptMgr.CheckArgsCount(L, 3);
		GameObject arg0 = (GameObject)LuaScriptMgr.GetUnityObject(L, 1, typeof(GameObject));
		Vector3 arg1 = LuaScriptMgr.GetVector3(L, 2);
		// The third argument arrives as a Lua double and is narrowed to float before it is passed
		// to SpringPosition.Begin.
		float arg2 = (float)LuaScriptMgr.GetNumber(L, 3);
		// The component returned by SpringPosition.Begin is pushed back to Lua as this function's
		// single result.
		SpringPosition obj = SpringPosition.Begin(arg0, arg1, arg2);
		LuaScriptMgr.Push(L, obj);
		return 1;
	}
	
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	private static int Lua_Eq(System.IntPtr L)
	{
		LuaScriptMgr.CheckArgsCount(L, 2);
		// The as cast turns any value that is not a UnityEngine.Object into null instead of
		// throwing.
		UnityEngine.Object arg0 = LuaScriptMgr.GetLuaObject(L, 1) as UnityEngine.Object;
		UnityEngine.Object arg1 = LuaScriptMgr.GetLuaObject(L, 2) as UnityEngine.Object;
		// This uses UnityEngine.Object's == operator rather than a plain reference test. Because
		// of the null conversion above, two arguments that are both not Unity objects compare
		// equal.
		bool o = arg0 == arg1;
		LuaScriptMgr.Push(L, o);
		return 1;
	}
}
