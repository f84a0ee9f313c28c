/*
 * xUnit tests that create the event provider named by the ComEventInterface attribute of
 * _ITgSignEvent_Event over a TgSignDevice, then add and remove handlers and raise codes through
 * the device. They check the strings the handlers record, along with the device's counts of
 * advised sinks and references. xUnit builds a new instance for each test, so every test starts
 * with a fresh device and an empty list.
 */
namespace DalleLix {
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using Xunit;

    public class EventProviderTests {
        private readonly TgSignDevice m_Device = new TgSignDevice();
        private readonly List<string> m_Got = new List<string>();

        // Creates the provider as the runtime does on a component's first OnDevEvent +=.
        private static object CreateProvider(object source) {
            ComEventInterfaceAttribute attribute = (ComEventInterfaceAttribute)Attribute.GetCustomAttribute(typeof(_ITgSignEvent_Event), typeof(ComEventInterfaceAttribute));
            // The flags also admit a non-public constructor, and any exception that constructor
            // throws comes back wrapped in a TargetInvocationException.
            return Activator.CreateInstance(attribute.EventProvider, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { source }, null);
        }

        private _ITgSignEvent_Event Events() {
            return (_ITgSignEvent_Event)CreateProvider(m_Device);
        }

        private _ITgSignEvent_OnDevEventEventHandler Handler(string name) {
            // Each call makes a new delegate, so two Handler("b") calls are not equal to each
            // other. The name "a" with code 3 records "a3".
            return eventCode => m_Got.Add(name + eventCode);
        }

        [Fact]
        public void EachEventCodeReachesEveryHandler() {
            _ITgSignEvent_Event events = Events();
            events.OnDevEvent += Handler("a");
            events.OnDevEvent += Handler("b");
            m_Device.Raise(3);
            m_Device.Raise(7);
            // For each code, the handlers run in the order they were added.
            Assert.Equal(new[] { "a3", "b3", "a7", "b7" }, m_Got);
        }

        [Fact]
        public void LastRemovalReleasesThePointAndALaterAddConnectsAgain() {
            _ITgSignEvent_Event events = Events();
            _ITgSignEvent_OnDevEventEventHandler a = Handler("a"), b = Handler("b");
            events.OnDevEvent += a;
            events.OnDevEvent += b;
            events.OnDevEvent -= a;
            m_Device.Raise(1);
            Assert.Equal(new[] { "b1" }, m_Got);
            events.OnDevEvent -= b;
            Assert.Equal(0, m_Device.AdvisedSinks);
            // Once the last handler is gone, the provider has released the connection point, so
            // the following += has to find it and advise a sink again.
            Assert.Equal(0, m_Device.References);
            events.OnDevEvent += a;
            m_Device.Raise(2);
            Assert.Equal(new[] { "b1", "a2" }, m_Got);
        }

        [Fact]
        public void DisposeUnadvisesAllAndReleasesThePoint() {
            _ITgSignEvent_Event events = Events();
            events.OnDevEvent += Handler("a");
            events.OnDevEvent += Handler("b");
            ((IDisposable)events).Dispose();
            m_Device.Raise(1);
            Assert.Empty(m_Got);
            Assert.Equal(0, m_Device.AdvisedSinks);
            Assert.Equal(0, m_Device.References);
            ((IDisposable)Events()).Dispose();
        }

        [Fact]
        public void SameHandlerAddedTwiceIsCalledTwiceAndNeedsTwoRemovals() {
            _ITgSignEvent_Event events = Events();
            _ITgSignEvent_OnDevEventEventHandler a = Handler("a");
            events.OnDevEvent += a;
            events.OnDevEvent += a;
            m_Device.Raise(1);
            // This removes only one of the two copies, so code 2 reaches the handler once.
            events.OnDevEvent -= a;
            m_Device.Raise(2);
            Assert.Equal(new[] { "a1", "a1", "a2" }, m_Got);
            events.OnDevEvent -= a;
            Assert.Equal(0, m_Device.References);
        }

        [Fact]
        public void RemovingUnknownHandlerOrBeforeAnyAddDoesNothing() {
            _ITgSignEvent_Event events = Events();
            events.OnDevEvent -= Handler("b");
            events.OnDevEvent += Handler("a");
            // A fresh delegate never equals the one added, so neither removal touches "a".
            events.OnDevEvent -= Handler("b");
            m_Device.Raise(1);
            Assert.Equal(new[] { "a1" }, m_Got);
        }

        [Fact]
        public void SourceWithoutConnectionPointsIsRefused() {
            Exception thrown = Assert.Throws<TargetInvocationException>(() => CreateProvider(new object()));
            // A plain object is not an IConnectionPointContainer, so creation fails with an
            // InvalidCastException, which reflection wraps.
            Assert.IsType<InvalidCastException>(thrown.InnerException);
        }
    }
}
