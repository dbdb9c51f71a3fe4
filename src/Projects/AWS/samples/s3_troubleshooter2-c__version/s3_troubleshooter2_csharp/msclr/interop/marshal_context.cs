/*
 * Converts strings between native wide-character pointers and managed strings for the bridge. Each
 * managed string sent to native code is copied into unmanaged memory owned by a
 * UnicodeStringHandle, which is appended to the context's clean-up list. Disposing the context
 * disposes each IDisposable node in that list, so pointers from MarshalToNative stay valid only
 * until then.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace msclr.interop
{
    internal class context_node_base
    {
        public static bool _Needs_Context = true;
    }

    internal partial class marshal_context : IDisposable
    {
        /// <summary>
        /// Collects every allocation made by MarshalToNative in call order; entries are never
        /// removed, so memory grows with each conversion until Dispose.
        /// </summary>
        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

        public unsafe string MarshalFromNative(char** from)
        {
            return NativeToStringMarshaler.marshal_as(from, _clean_up_list);
        }

        public unsafe char* MarshalToNative(string from)
        {
            return StringToNativeMarshaler.marshal_as(from, _clean_up_list);
        }

        private void CleanUp()
        {
            // Nodes that are not IDisposable are skipped by the as-cast rather than throwing.
            foreach (object node in _clean_up_list)
            {
                IDisposable disposable = node as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                CleanUp();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public class NativeToStringMarshaler
        {
            public static unsafe string marshal_as(char** from, LinkedList<object> clean_up_list)
            {
                return CRTWrapper.MarshalAs(from);
            }
        }

        public partial class StringToNativeMarshaler
        {
            public static unsafe char* marshal_as(string from, LinkedList<object> clean_up_list)
            {
                char* result;
                // The handle writes its buffer address into result before it is queued, so the
                // returned pointer refers to memory that the list owns.
                clean_up_list.AddLast(new UnicodeStringHandle(&result, from));
                return result;
            }
        }
    }

    internal class NativeBuffer : context_node_base, IDisposable
    {
        private unsafe sbyte* _ptr;

        private void Destroy()
        {
            Release();
        }

        private unsafe void Release()
        {
            if (_ptr != null)
            {
                CRTWrapper.Free(_ptr);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Destroy();
            }
            else
            {
                Release();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal class UnicodeStringHandle : context_node_base, IDisposable
    {
        private IntPtr _ip;

        public unsafe UnicodeStringHandle(char** to_object, string from_object)
        {
            // Copies the string plus a terminating null character into unmanaged memory and keeps
            // the address for FreeHGlobal.
            _ip = Marshal.StringToHGlobalUni(from_object);
            *to_object = (char*)_ip.ToPointer();
        }

        private void Destroy()
        {
            Release();
        }

        private void Release()
        {
            // Zero means nothing was allocated; a null string passed to StringToHGlobalUni yields
            // IntPtr.Zero.
            if (_ip != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_ip);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Destroy();
            }
            else
            {
                Release();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal class NoContextNode : context_node_base
    {
        /// <summary>
        /// The new modifier hides the base static only for lookups through NoContextNode;
        /// context_node_base._Needs_Context stays true.
        /// </summary>
        public static new bool _Needs_Context = false;
    }
}
