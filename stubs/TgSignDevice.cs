// A plain stand-in for the COM component and its device, which are not on these machines: its
// connection point for _ITgSignEvent is a small IUnknown in unmanaged memory, so that the
// provider's Marshal.ReleaseComObject gets a real COM object, and Raise plays the device.
namespace DalleLix {
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    public sealed class TgSignDevice : IConnectionPointContainer {
        private const int S_OK = 0, E_NOINTERFACE = unchecked((int)0x80004002), E_NOTIMPL = unchecked((int)0x80004001);
        private const int CONNECT_E_NOCONNECTION = unchecked((int)0x80040200);
        private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");

        private delegate int QueryInterfaceFn(IntPtr self, ref Guid iid, out IntPtr obj);
        private delegate int CountFn(IntPtr self);
        private delegate int NotImplementedFn(IntPtr self, IntPtr arg);
        private delegate int AdviseFn(IntPtr self, IntPtr sink, out int cookie);
        private delegate int UnadviseFn(IntPtr self, int cookie);

        // The delegates stay here so that the function pointers in the vtable stay valid.
        private readonly Delegate[] m_Methods;
        private readonly IntPtr m_Point;
        private readonly Dictionary<int, _ITgSignEvent> m_Sinks = new Dictionary<int, _ITgSignEvent>();
        private int m_NextCookie;

        public TgSignDevice() {
            // The eight slots follow the IConnectionPoint vtable order, and
            // GetConnectionInterface, GetConnectionPointContainer and EnumConnections answer
            // E_NOTIMPL here, whereas a full COM connection point returns its interface ID, its
            // container and an enumerator of its connections.
            m_Methods = new Delegate[] {
                new QueryInterfaceFn(QueryInterface), new CountFn(AddRef), new CountFn(Release),
                new NotImplementedFn(NotImplemented), new NotImplementedFn(NotImplemented),
                new AdviseFn(Advise), new UnadviseFn(Unadvise), new NotImplementedFn(NotImplemented)
            };
            IntPtr vtable = Marshal.AllocHGlobal(IntPtr.Size * m_Methods.Length);
            for (int i = 0; i < m_Methods.Length; i++) {
                Marshal.WriteIntPtr(vtable, i * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(m_Methods[i]));
            }
            m_Point = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(m_Point, vtable);
        }

        // How many references the connection point's holders keep.
        public int References { get; private set; }

        public int AdvisedSinks {
            get { return m_Sinks.Count; }
        }

        // The device's notification, delivered to each advised sink.
        public void Raise(int eventCode) {
            foreach (_ITgSignEvent sink in new List<_ITgSignEvent>(m_Sinks.Values)) {
                sink.OnDevEvent(eventCode);
            }
        }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP) {
            if (riid != typeof(_ITgSignEvent).GUID) {
                throw new COMException("No such connection point", CONNECT_E_NOCONNECTION);
            }
            ppCP = (IConnectionPoint)Marshal.GetObjectForIUnknown(m_Point);
        }

        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) {
            throw new NotImplementedException();
        }

        private int QueryInterface(IntPtr self, ref Guid iid, out IntPtr obj) {
            obj = IntPtr.Zero;
            if (iid != IID_IUnknown && iid != typeof(IConnectionPoint).GUID) {
                return E_NOINTERFACE;
            }
            obj = self;
            AddRef(self);
            return S_OK;
        }

        private int AddRef(IntPtr self) {
            return ++References;
        }

        private int Release(IntPtr self) {
            return --References;
        }

        private int NotImplemented(IntPtr self, IntPtr arg) {
            return E_NOTIMPL;
        }

        private int Advise(IntPtr self, IntPtr sink, out int cookie) {
            cookie = ++m_NextCookie;
            m_Sinks.Add(cookie, (_ITgSignEvent)Marshal.GetObjectForIUnknown(sink));
            return S_OK;
        }

        private int Unadvise(IntPtr self, int cookie) {
            return m_Sinks.Remove(cookie) ? S_OK : CONNECT_E_NOCONNECTION;
        }
    }
}
