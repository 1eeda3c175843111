using System;
using System.Runtime.InteropServices;
using CHILKATCRYPT2Lib;
using Stubs;

namespace CHILKATCRYPT2Example
{
    /// <summary>
    /// Receives the component's events through the interop library, doing only the runtime's part:
    /// it creates the provider that the ComEventInterface attribute names, with the component as
    /// its connection point container.
    /// </summary>
    class Program
    {
        static int checks = 0;

        static void Main(string[] args)
        {
            CryptComponent component = new CryptComponent();
            ComEventInterfaceAttribute attribute = (ComEventInterfaceAttribute)Attribute.GetCustomAttribute(typeof(_IChilkatCrypt2Events_Event), typeof(ComEventInterfaceAttribute));
            _IChilkatCrypt2Events_Event events = (_IChilkatCrypt2Events_Event)Activator.CreateInstance(attribute.EventProvider, component);

            _IChilkatCrypt2Events_PercentDoneEventHandler percentDone = percent => Console.WriteLine("PercentDone " + percent);
            // Asks the component to abort at the third check.
            _IChilkatCrypt2Events_AbortCheckEventHandler abortCheck = (out int abort) => abort = (++checks == 3) ? 1 : 0;
            events.PercentDone += percentDone;
            events.AbortCheck += abortCheck;
            Console.WriteLine("Finished: " + component.Run(5));

            events.AbortCheck -= abortCheck;
            Console.WriteLine("Sinks advised: " + component.SinkCount);
            ((IDisposable)events).Dispose();
            Console.WriteLine("Sinks advised after Dispose: " + component.SinkCount);
        }
    }
}
