using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic;

namespace Telsanex
{
    /// <summary>
    /// Late-binding wrapper around a COM object (such as "ProvideX.Script") and the objects its calls return.
    /// </summary>
    public class DispatchObject : IDisposable
    {
        private object obj;

        public DispatchObject(string progId)
        {
            obj = Interaction.CreateObject(progId);
        }

        public DispatchObject(object comObject)
        {
            obj = comObject;
        }

        public object InvokeMethod(string name, params object[] args)
        {
            return obj.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, obj, args);
        }

        /// <summary>
        /// Calls a method whose arguments are passed by reference; their new values come back in args.
        /// </summary>
        public object InvokeMethodByRef(string name, object[] args)
        {
            var byRef = new ParameterModifier(args.Length);
            for (int i = 0; i < args.Length; i++)
            {
                byRef[i] = true;
            }
            return obj.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, obj, args, new[] { byRef }, null, null);
        }

        public object GetProperty(string name)
        {
            return obj.GetType().InvokeMember(name, BindingFlags.GetProperty, null, obj, null);
        }

        public object GetObject()
        {
            return obj;
        }

        public void Dispose()
        {
            if (obj != null && Marshal.IsComObject(obj))
            {
                Marshal.ReleaseComObject(obj);
            }
            obj = null;
        }
    }
}
