// Does the runtime's part over the stand-in device: creates the provider that the
// ComEventInterface attribute of _ITgSignEvent_Event names, as on a component's first
// OnDevEvent +=, then subscribes, raises each code given, unsubscribes and releases.
namespace DalleLix {
    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;

    internal static class Program {
        private static void Main(string[] args) {
            TgSignDevice device = new TgSignDevice();
            ComEventInterfaceAttribute attribute = (ComEventInterfaceAttribute)Attribute.GetCustomAttribute(typeof(_ITgSignEvent_Event), typeof(ComEventInterfaceAttribute));
            _ITgSignEvent_Event events = (_ITgSignEvent_Event)Activator.CreateInstance(attribute.EventProvider, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { device }, null);
            _ITgSignEvent_OnDevEventEventHandler handler = eventCode => Console.WriteLine("device event " + eventCode);
            events.OnDevEvent += handler;
            foreach (string arg in args) {
                device.Raise(int.Parse(arg));
            }
            events.OnDevEvent -= handler;
            ((IDisposable)events).Dispose();
            Console.WriteLine("advised sinks: " + device.AdvisedSinks);
        }
    }
}
