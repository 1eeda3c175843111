/*
 * Checks that handlers on the interop event interface get the CryptComponent's values and can stop
 * its Run, that removing one handler leaves the others, and that Dispose leaves no sink advised.
 * Each test builds the provider from the ComEventInterface attribute over a fresh component.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CHILKATCRYPT2Lib;
using Stubs;
using Xunit;

namespace Tests
{
    public class InteropEventsTests
    {
        /// <summary>Creates the provider as the runtime does, from the ComEventInterface attribute.</summary>
        static _IChilkatCrypt2Events_Event Provider(CryptComponent component)
        {
            ComEventInterfaceAttribute attribute = (ComEventInterfaceAttribute)Attribute.GetCustomAttribute(typeof(_IChilkatCrypt2Events_Event), typeof(ComEventInterfaceAttribute));
            return (_IChilkatCrypt2Events_Event)Activator.CreateInstance(attribute.EventProvider, component);
        }

        [Fact]
        public void HandlersGetTheComponentsValuesAndAbortStopsIt()
        {
            CryptComponent component = new CryptComponent();
            _IChilkatCrypt2Events_Event events = Provider(component);
            List<int> percents = new List<int>();
            events.PercentDone += percents.Add;
            // By the second check percents holds 25 and 50, so abort becomes 1 at step 2 of 4.
            events.AbortCheck += (out int abort) => abort = percents.Count == 2 ? 1 : 0;

            Assert.False(component.Run(4));
            // Run(4) sends step*100/4, which is 25 and then 50, and it stops before 75.
            Assert.Equal(new[] { 25, 50 }, percents);
        }

        [Fact]
        public void RemovingOneOfTwoHandlersLeavesTheOtherReceiving()
        {
            CryptComponent component = new CryptComponent();
            _IChilkatCrypt2Events_Event events = Provider(component);
            List<int> removed = new List<int>(), kept = new List<int>();
            _IChilkatCrypt2Events_PercentDoneEventHandler handler = removed.Add;
            events.PercentDone += handler;
            events.PercentDone += kept.Add;
            // Only the removed delegate may stop receiving; kept must still get Run(2)'s 2*...
            // values 1*100/2=50 and 2*100/2=100.
            events.PercentDone -= handler;

            Assert.True(component.Run(2));
            Assert.Empty(removed);
            Assert.Equal(new[] { 50, 100 }, kept);
        }

        [Fact]
        public void DisposeUnadvisesEverySink()
        {
            CryptComponent component = new CryptComponent();
            _IChilkatCrypt2Events_Event events = Provider(component);
            events.PercentDone += percent => { };
            events.AbortCheck += (out int abort) => abort = 0;

            ((IDisposable)events).Dispose();
            // A SinkCount of zero shows that no sink stays advised after Dispose.
            Assert.Equal(0, component.SinkCount);
        }
    }
}
