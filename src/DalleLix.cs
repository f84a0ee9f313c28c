namespace DalleLix {
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    
    
    /// <summary>
    /// Dispatch-only interface: the component raises events through IDispatch::Invoke, so the GUID
    /// and DispIds must match its type library exactly.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("0031411D-2366-4163-8285-FC2E2958F317")]
    [ComImport()]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    public interface _ITgSignEvent {
        
        /// <summary>
        /// DispId 1 routes the device notification here.
        /// </summary>
        [DispId(1)]
        void OnDevEvent([In] int lEventType);
    }
    
    /// <summary>
    /// Kept out of COM so only .NET sinks use this handler type.
    /// </summary>
    [ComVisible(false)]
    public delegate void _ITgSignEvent_OnDevEventEventHandler([In] int lEventType);
    
    /// <summary>
    /// The .NET event interface of the _ITgSignEvent source: on the first OnDevEvent += on a
    /// component, the runtime creates the provider named here over it.
    /// </summary>
    [ComEventInterface(typeof(_ITgSignEvent), typeof(_ITgSignEvent_EventProvider))]
    public interface _ITgSignEvent_Event {
        event _ITgSignEvent_OnDevEventEventHandler OnDevEvent;
    }
}
