/*
 * Holders for unmanaged memory created while marshaling strings, and a context that disposes them
 * together. When marshal_context is disposed, it calls Dispose on each entry in its linked list
 * that implements IDisposable, in list order. NativeMemoryHolder releases its buffer through
 * NativeModule.DeleteArray. UnicodeStringHolder allocates a UTF-16 copy of a string on the global
 * heap and frees it with FreeHGlobal.
 */
#pragma warning disable 1591

namespace msclr.interop
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Runtime.ConstrainedExecution;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Security;
    using System.Security.Permissions;

    internal class context_node_base
    {
        public static bool _Needs_Context = true;
    }

    internal class marshal_context : System.IDisposable
    {
        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

        private void _eh_Dtor()
        {
            // An entry that is not IDisposable is skipped without error, and the list itself is
            // not cleared afterwards.
            foreach (object obj in _clean_up_list)
                if (obj is System.IDisposable disposable)
                    disposable.Dispose();
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
                _eh_Dtor();
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

namespace msclr.interop
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Runtime.ConstrainedExecution;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Security;
    using System.Security.Permissions;

    internal class NativeMemoryHolder : context_node_base, System.IDisposable
    {
        // --- Member fields ---
        private unsafe sbyte* _ptr;


        private unsafe void _eh_Dtor()
        {
            NativeModule.DeleteArray(_ptr);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Both branches release the same _ptr through NativeModule.DeleteArray.
            if (disposing)
                NativeModule.DeleteArray(_ptr);
            else
                _eh_Dtor();
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal class UnicodeStringHolder : context_node_base, System.IDisposable
    {
        // --- Member fields ---
        private IntPtr _ip;


        public unsafe UnicodeStringHolder(char** _to_object, string _from_object)
        {
            // Marshal.StringToHGlobalUni returns IntPtr.Zero for a null string, and that zero is
            // what the caller receives through _to_object.
            _ip = Marshal.StringToHGlobalUni(_from_object);
            *(void**)_to_object = _ip.ToPointer();
        }

        private void _eh_ctor_dtor_cleanup()
        {
            // Skips FreeHGlobal when nothing was allocated, for example when the source string was
            // null.
            if (_ip != IntPtr.Zero)
                Marshal.FreeHGlobal(_ip);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
                _eh_ctor_dtor_cleanup();
            else
                _eh_ctor_dtor_cleanup();
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
