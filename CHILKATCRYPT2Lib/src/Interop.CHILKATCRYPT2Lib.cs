/*
 * Connects events raised by a COM object to .NET delegates through COM connection points. The
 * provider wraps the object's IConnectionPointContainer and, when the first handler is added,
 * looks up the connection point for the _IChilkatCrypt2Events interface. For each added handler it
 * creates a new sink helper, registers it with Advise and keeps it in a list together with its
 * cookie. The COM side then calls PercentDone or AbortCheck on a sink, which passes the call on to
 * the delegate stored there. Removing a handler unadvises its sink, and removing the only
 * remaining sink releases the connection point, so a later add starts over.
 */
namespace CHILKATCRYPT2Lib {
    
    
    /// <summary>
    /// An add call sets only one of the two delegate fields on a new sink, so the other stays null
    /// and calls for that event on this sink do nothing.
    /// </summary>
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FHidden)]
    [System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class _IChilkatCrypt2Events_SinkHelper : _IChilkatCrypt2Events {
        
        public _IChilkatCrypt2Events_PercentDoneEventHandler m_PercentDoneDelegate;

        public _IChilkatCrypt2Events_AbortCheckEventHandler m_AbortCheckDelegate;

        /// <summary>
        /// Cookie returned by Advise; a remove call passes it to Unadvise to detach exactly this
        /// sink.
        /// </summary>
        public int m_dwCookie;
        
        public void PercentDone(int a) {
            if ((this.m_PercentDoneDelegate != null)) {
                this.m_PercentDoneDelegate(a);
            }
        }
        
        /// <summary>
        /// With no AbortCheck handler, a keeps the value the caller passed in; with a handler, the
        /// handler must assign it because it is passed as out.
        /// </summary>
        public void AbortCheck(ref int a) {
            if ((this.m_AbortCheckDelegate != null)) {
                this.m_AbortCheckDelegate(out a);
            }
        }
        
        internal _IChilkatCrypt2Events_SinkHelper() {
            this.m_dwCookie = 0;
            this.m_PercentDoneDelegate = null;
            this.m_AbortCheckDelegate = null;
        }
    }
    
    internal sealed partial class _IChilkatCrypt2Events_EventProvider : _IChilkatCrypt2Events_Event, System.IDisposable {
        private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;
        private System.Collections.ArrayList m_aEventSinkHelpers;
        private System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;
        /// <summary>
        /// Must run before any Advise call: it fills m_ConnectionPoint by the events interface GUID
        /// and creates the sink list that add and remove rely on.
        /// </summary>
        private void Init() {
            System.Runtime.InteropServices.ComTypes.IConnectionPoint pCP = null;
            System.Guid g = typeof(_IChilkatCrypt2Events).GUID;
            this.m_ConnectionPointContainer.FindConnectionPoint(ref g, out pCP);
            this.m_ConnectionPoint = pCP;
            this.m_aEventSinkHelpers = new System.Collections.ArrayList();
        }
        
        public void add_PercentDone(_IChilkatCrypt2Events_PercentDoneEventHandler handler) {
            // Locking on this instance serializes every add and remove, so the lazy Init, the list
            // and the connection point are never changed concurrently.
            System.Threading.Monitor.Enter(this);
            try {
                // A null connection point means nothing has been added yet or the last sink was
                // removed, so the lookup is done again.
                if ((this.m_ConnectionPoint == null)) {
                    this.Init();
                }
                _IChilkatCrypt2Events_SinkHelper pSink = new _IChilkatCrypt2Events_SinkHelper();
                int cookie = 0;
                // If Advise throws, the sink is never added to the list, and the lock is still
                // released by the finally block.
                this.m_ConnectionPoint.Advise(pSink, out cookie);
                pSink.m_dwCookie = cookie;
                pSink.m_PercentDoneDelegate = handler;
                this.m_aEventSinkHelpers.Add(pSink);
            }
            finally {
                System.Threading.Monitor.Exit(this);
            }
        }
        
        public void remove_PercentDone(_IChilkatCrypt2Events_PercentDoneEventHandler handler) {
            System.Threading.Monitor.Enter(this);
            try {
                if ((this.m_aEventSinkHelpers != null)) {
                    int count = this.m_aEventSinkHelpers.Count;
                    int index = 0;
                    // Only the first sink whose delegate equals the handler is removed; a handler
                    // added twice needs two remove calls.
                    if ((index < count)) {
                        do {
                            _IChilkatCrypt2Events_SinkHelper helper = ((_IChilkatCrypt2Events_SinkHelper)(this.m_aEventSinkHelpers[index]));
                            if (((helper.m_PercentDoneDelegate != null) && helper.m_PercentDoneDelegate.Equals(handler))) {
                                this.m_aEventSinkHelpers.RemoveAt(index);
                                this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                                // count was read before RemoveAt. With two sinks, removing one
                                // gives count 2, so the loop stops and the connection point stays.
                                // With one sink, count is 1, so the code falls through to the
                                // teardown.
                                if ((count > 1)) {
                                    break;
                                }
                                // Releasing the connection point and nulling both fields lets the
                                // next add call Init again. A remove before any add finds a null
                                // list and does nothing.
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                                break;
                            }
                            index = (index + 1);
                        } while ((index < count));
                    }
                }
            }
            finally {
                System.Threading.Monitor.Exit(this);
            }
        }
        
        public void add_AbortCheck(_IChilkatCrypt2Events_AbortCheckEventHandler handler) {
            System.Threading.Monitor.Enter(this);
            try {
                if ((this.m_ConnectionPoint == null)) {
                    this.Init();
                }
                _IChilkatCrypt2Events_SinkHelper pSink = new _IChilkatCrypt2Events_SinkHelper();
                int cookie = 0;
                this.m_ConnectionPoint.Advise(pSink, out cookie);
                pSink.m_dwCookie = cookie;
                pSink.m_AbortCheckDelegate = handler;
                this.m_aEventSinkHelpers.Add(pSink);
            }
            finally {
                System.Threading.Monitor.Exit(this);
            }
        }
        
        public void remove_AbortCheck(_IChilkatCrypt2Events_AbortCheckEventHandler handler) {
            System.Threading.Monitor.Enter(this);
            try {
                if ((this.m_aEventSinkHelpers != null)) {
                    int count = this.m_aEventSinkHelpers.Count;
                    int index = 0;
                    if ((index < count)) {
                        do {
                            _IChilkatCrypt2Events_SinkHelper helper = ((_IChilkatCrypt2Events_SinkHelper)(this.m_aEventSinkHelpers[index]));
                            if (((helper.m_AbortCheckDelegate != null) && helper.m_AbortCheckDelegate.Equals(handler))) {
                                this.m_aEventSinkHelpers.RemoveAt(index);
                                this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                                if ((count > 1)) {
                                    break;
                                }
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                                break;
                            }
                            index = (index + 1);
                        } while ((index < count));
                    }
                }
            }
            finally {
                System.Threading.Monitor.Exit(this);
            }
        }
        
        /// <summary>
        /// The cast throws InvalidCastException if the container does not implement
        /// IConnectionPointContainer. No lookup happens until the first handler is added.
        /// </summary>
        public _IChilkatCrypt2Events_EventProvider(object container) {
            this.m_ConnectionPointContainer = ((System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)(container));
        }
        
        public void Dispose() {
            // Invokes the instance's non-public Finalize method through reflection, then
            // suppresses finalization so that cleanup is not run a second time by the garbage
            // collector.
            this.GetType().GetMethod("Finalize", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(this, null);
            System.GC.SuppressFinalize(this);
        }
    }
}
