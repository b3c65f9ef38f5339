/*
 * Creates a COM object on a named machine through the Win32 CoCreateInstanceEx call, asking for
 * IUnknown in one MULTI_QI entry. The IID is pinned only for the duration of the call, and the
 * pinned handle is released in a finally block.
 */
using System;
using System.Runtime.InteropServices;

namespace SmartSystemXmlTool
{
    public class ComHelpers
    {
        private const uint CLSCTX_LOCAL_SERVER = 0x4;
        private const uint CLSCTX_REMOTE_SERVER = 0x10;
        private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");

        [StructLayout(LayoutKind.Sequential)]
        private struct COSERVERINFO
        {
            public uint dwReserved1;
            [MarshalAs(UnmanagedType.LPWStr)] public string pwszName;
            public IntPtr pAuthInfo;
            public uint dwReserved2;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MULTI_QI
        {
            public IntPtr pIID;
            [MarshalAs(UnmanagedType.Interface)] public object pItf;
            public int hr;
        }

        [DllImport("ole32.dll", PreserveSig = false)]
        private static extern void CoCreateInstanceEx(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rclsid,
        [MarshalAs(UnmanagedType.IUnknown)] object punkOuter,
        uint dwClsCtx, [In] ref COSERVERINFO pServerInfo,
        uint cmq, [In, Out] MULTI_QI[] pResults);

        public static object CreateRemoteInstance(Guid clsid, string serverName)
        {
            COSERVERINFO cosi = new COSERVERINFO();

            cosi.pwszName = serverName;
            cosi.pAuthInfo = IntPtr.Zero;
            cosi.dwReserved1 = 0;
            cosi.dwReserved2 = 0;

            MULTI_QI[] mqi = new MULTI_QI[1];
            mqi[0] = new MULTI_QI();

            // Starting from a default handle lets the finally block test IsAllocated even if Alloc
            // throws.
            GCHandle IID_IUnknownHandle = new GCHandle();

            try
            {
                // Alloc boxes a copy of the Guid, and pinning keeps that copy in place so the
                // stored address stays valid during the native call.
                IID_IUnknownHandle =
                    GCHandle.Alloc(IID_IUnknown, GCHandleType.Pinned);
                mqi[0].pIID = IID_IUnknownHandle.AddrOfPinnedObject();

                // With PreserveSig false, a failing HRESULT is thrown as an exception, so the
                // return below is skipped.
                CoCreateInstanceEx(
                    clsid,
                    null,
                    CLSCTX_LOCAL_SERVER | CLSCTX_REMOTE_SERVER,
                    ref cosi,
                    1,
                    mqi);
            }
            finally
            {
                if (IID_IUnknownHandle.IsAllocated)
                    IID_IUnknownHandle.Free();
            }

            // The requested interface comes back in the single MULTI_QI entry.
            return mqi[0].pItf;
        }
    }
}
