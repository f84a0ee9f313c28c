/*
 * Bridges a COM connection point to a .NET event. Each handler added to OnDevEvent gets its own
 * sink object, which is advised on the source's connection point and forwards incoming device
 * event codes to that handler. The provider looks up the connection point on the first add, keeps
 * the sinks and their cookies in a list, and releases the connection point when the last sink is
 * removed or on Dispose. Add, remove and cleanup all lock on the provider instance, so the list
 * and the connection point change together.
 */
namespace DalleLix {
    /// <summary>
    /// Sink object passed to Advise. There is one instance per subscribed handler, and it holds
    /// that handler and the cookie needed to unadvise it.
    /// </summary>
    [System.Runtime.InteropServices.TypeLibType(System.Runtime.InteropServices.TypeLibTypeFlags.FHidden)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class _ITgSignEvent_SinkHelper : _ITgSignEvent {
        public _ITgSignEvent_OnDevEventEventHandler m_OnDevEventDelegate;
        public int m_dwCookie;
        /// <summary>
        /// Called through the connection point with the event code. A sink whose delegate is still
        /// null ignores the call, which covers the gap in add between Advise and the delegate
        /// assignment.
        /// </summary>
        public void OnDevEvent(int eventCode) {
            if (m_OnDevEventDelegate != null) {
                m_OnDevEventDelegate.Invoke(eventCode);
            }
        }
        internal _ITgSignEvent_SinkHelper() {
            m_dwCookie = 0;
            m_OnDevEventDelegate = null;
        }
    }
    internal sealed partial class _ITgSignEvent_EventProvider : _ITgSignEvent_Event, System.IDisposable {
        private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;
        /// <summary>
        /// Sinks in subscription order. The list is null until Init, and null again after the last
        /// removal or Finalize; remove checks for that.
        /// </summary>
        private System.Collections.ArrayList m_aEventSinkHelpers;
        private System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;
        private void Init() {
            System.Guid eventInterfaceId;
            // These 16 bytes form the identifier of the event interface whose connection point is
            // looked up on the source.
            byte[] idBytes = new byte[16];
            idBytes[0] = 29;
            idBytes[1] = 65;
            idBytes[2] = 49;
            idBytes[3] = 0;
            idBytes[4] = 102;
            idBytes[5] = 35;
            idBytes[6] = 99;
            idBytes[7] = 65;
            idBytes[8] = 130;
            idBytes[9] = 133;
            idBytes[10] = 252;
            idBytes[11] = 46;
            idBytes[12] = 41;
            idBytes[13] = 88;
            idBytes[14] = 243;
            idBytes[15] = 23;
            eventInterfaceId = new System.Guid(idBytes);
            m_ConnectionPointContainer.FindConnectionPoint(ref eventInterfaceId, out m_ConnectionPoint);
            m_aEventSinkHelpers = new System.Collections.ArrayList();
        }
        public event _ITgSignEvent_OnDevEventEventHandler OnDevEvent {
            add {
                _ITgSignEvent_SinkHelper sinkHelper;
                bool lockTaken = false;
                try {
                    System.Threading.Monitor.Enter(this, ref lockTaken);
                    // Init runs only while no connection point is held: on the first add, or on
                    // the first add after everything was released.
                    if (m_ConnectionPoint == null) {
                        Init();
                    }
                    sinkHelper = new _ITgSignEvent_SinkHelper();
                    // Advise writes the cookie straight into the sink's field. Remove and Finalize
                    // later pass it back to Unadvise.
                    m_ConnectionPoint.Advise(sinkHelper, out sinkHelper.m_dwCookie);
                    sinkHelper.m_OnDevEventDelegate = value;
                    m_aEventSinkHelpers.Add(sinkHelper);
                } finally {
                    if (lockTaken) {
                        System.Threading.Monitor.Exit(this);
                    }
                }
            }
            remove {
                int count, index;
                _ITgSignEvent_SinkHelper sinkHelper;
                bool lockTaken = false;
                try {
                    System.Threading.Monitor.Enter(this, ref lockTaken);
                    if (m_aEventSinkHelpers != null) {
                        count = m_aEventSinkHelpers.Count;
                        index = 0;
                        if (0 < count) {
                            // Only the first sink whose delegate equals value is removed, so a
                            // handler added twice needs two removes. A handler never added matches
                            // nothing, and the call has no effect.
                            do {
                                sinkHelper = (_ITgSignEvent_SinkHelper)m_aEventSinkHelpers[index];
                                if (sinkHelper.m_OnDevEventDelegate != null && sinkHelper.m_OnDevEventDelegate.Equals(value)) {
                                    m_aEventSinkHelpers.RemoveAt(index);
                                    m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                                    // count is the size before removal. With two sinks, removing
                                    // one leaves the connection point in place. With one sink,
                                    // this was the last, so the connection point is released, both
                                    // fields are nulled, and the next add calls Init again.
                                    if (count > 1) {
                                        break;
                                    }
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
                                    m_ConnectionPoint = null;
                                    m_aEventSinkHelpers = null;
                                    break;
                                }
                                index++;
                            } while (index < count);
                        }
                    }
                } finally {
                    if (lockTaken) {
                        System.Threading.Monitor.Exit(this);
                    }
                }
            }
        }
        /// <summary>
        /// The source must implement IConnectionPointContainer, or this cast throws
        /// InvalidCastException.
        /// </summary>
        public _ITgSignEvent_EventProvider(object source) {
            m_ConnectionPointContainer = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)source;
        }
        // Unadvises every sink and releases the connection point, under the lock that add and
        // remove take; the next add runs Init again. With nothing advised it does nothing.
        private void Finalize() {
            bool lockTaken = false;
            try {
                System.Threading.Monitor.Enter(this, ref lockTaken);
                if (m_ConnectionPoint != null) {
                    foreach (_ITgSignEvent_SinkHelper sinkHelper in m_aEventSinkHelpers) {
                        m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                    }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
                    m_ConnectionPoint = null;
                    m_aEventSinkHelpers = null;
                }
            } finally {
                if (lockTaken) {
                    System.Threading.Monitor.Exit(this);
                }
            }
        }
        /// <summary>
        /// Runs the same cleanup as Finalize, then tells the garbage collector not to finalize this
        /// instance.
        /// </summary>
        public void Dispose() {
            Finalize();
            System.GC.SuppressFinalize(this);
        }
    }
}
