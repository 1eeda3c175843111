/*
 * Declares the dispatch events interface the crypto component calls, the delegates that handlers
 * use, and the _Event interface that callers subscribe through. A caller gets the provider from
 * the ComEventInterface attribute and creates it with the component as its argument. Adding or
 * removing a handler goes through the provider's explicit event accessors to its add_ and remove_
 * methods. The finalizer undoes the connection by unadvising each sink helper by its cookie and
 * releasing the connection point.
 */
namespace CHILKATCRYPT2Lib {
    
    
    /// <summary>
    /// CryptComponent.FindConnectionPoint compares the requested id with
    /// typeof(_IChilkatCrypt2Events).GUID, which is this attribute's value. Any other id gets
    /// CONNECT_E_NOCONNECTION.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("445E7755-E363-46E0-B3A8-011441B199E7")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface _IChilkatCrypt2Events {
        
        /// <summary>
        /// Dispatch id 1 is how the component's PercentDone call reaches this method; AbortCheck
        /// uses id 2.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        void PercentDone(int a);
        
        [System.Runtime.InteropServices.DispIdAttribute(2)]
        void AbortCheck(ref int a);
    }
    
    public delegate void _IChilkatCrypt2Events_PercentDoneEventHandler(int a);
    
    /// <summary>
    /// The handler takes out int while the sink method takes ref int, so every handler must assign
    /// the abort flag.
    /// </summary>
    public delegate void _IChilkatCrypt2Events_AbortCheckEventHandler(out int a);
    
    /// <summary>
    /// The interface that callers subscribe through; the runtime finds and creates the provider
    /// from the ComEventInterface attribute.
    /// </summary>
    [System.Runtime.InteropServices.ComEventInterfaceAttribute(typeof(_IChilkatCrypt2Events), typeof(_IChilkatCrypt2Events_EventProvider))]
    public interface _IChilkatCrypt2Events_Event {
        
        event _IChilkatCrypt2Events_PercentDoneEventHandler PercentDone;
        
        event _IChilkatCrypt2Events_AbortCheckEventHandler AbortCheck;
    }
    
    internal sealed partial class _IChilkatCrypt2Events_EventProvider {
        
        event _IChilkatCrypt2Events_PercentDoneEventHandler _IChilkatCrypt2Events_Event.PercentDone {
            add {
                this.add_PercentDone(value);
            }
            remove {
                this.remove_PercentDone(value);
            }
        }
        
        event _IChilkatCrypt2Events_AbortCheckEventHandler _IChilkatCrypt2Events_Event.AbortCheck {
            add {
                this.add_AbortCheck(value);
            }
            remove {
                this.remove_AbortCheck(value);
            }
        }
        
        /// <summary>
        /// Unadvises every sink and releases the connection point; Dispose invokes this through
        /// reflection. Failures are swallowed, as COM clean-up does.
        /// </summary>
        ~_IChilkatCrypt2Events_EventProvider() {
            // The monitor on the provider is held for the whole clean-up, and the finally releases
            // it even when Unadvise or ReleaseComObject throws.
            System.Threading.Monitor.Enter(this);
            try {
                if ((this.m_ConnectionPoint != null)) {
                    int count = this.m_aEventSinkHelpers.Count;
                    int index = 0;
                    // The guard stops the do-while from reading index 0 of an empty list, so with
                    // no helpers the code goes straight to releasing the connection point.
                    if ((index < count)) {
                        do {
                            _IChilkatCrypt2Events_SinkHelper helper = ((_IChilkatCrypt2Events_SinkHelper)(this.m_aEventSinkHelpers[index]));
                            this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                            index = (index + 1);
                        } while ((index < count));
                    }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_ConnectionPoint);
                }
            }
            catch (System.Exception) {
            }
            finally {
                System.Threading.Monitor.Exit(this);
            }
        }
    }
}
