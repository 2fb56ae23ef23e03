// Stand-in for the Lua VM of ulua (LuaInterface) and its LuaHelper.LuaStringBuffer. There are no
// scripts: the host defines a Lua global function with RegisterFunction(name, delegate).
using System;
using System.Collections.Generic;

namespace LuaInterface
{
    public class LuaScriptMgr
    {
        private static LuaScriptMgr instance;
        private Dictionary<string, Delegate> globals = new Dictionary<string, Delegate>();

        public static LuaScriptMgr Instance
        {
            get
            {
                if (instance == null)
                    instance = new LuaScriptMgr();
                return instance;
            }
        }

        /// <summary>Defines the global function; null takes it away.</summary>
        public void RegisterFunction(string name, Delegate func)
        {
            if (func == null)
                globals.Remove(name);
            else
                globals[name] = func;
        }

        /// <summary>The global function of that name, or null when the scripts define none.</summary>
        public LuaFunction GetLuaFunction(string name)
        {
            Delegate func;
            return globals.TryGetValue(name, out func) ? new LuaFunction(func) : null;
        }
    }

    public class LuaFunction
    {
        private Delegate func;

        public LuaFunction(Delegate func)
        {
            this.func = func;
        }

        public object[] Call(params object[] args)
        {
            object result = func.DynamicInvoke(args);
            return result == null ? null : new object[] { result };
        }
    }
}

namespace LuaHelper
{
    public class LuaStringBuffer
    {
        public byte[] buffer;

        public LuaStringBuffer(byte[] buf)
        {
            buffer = buf;
        }
    }
}
