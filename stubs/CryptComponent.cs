// Stand-in for the crypto COM component, which these machines cannot have (there is no COM here).
// It is the component's connection point container and its connection point for the
// _IChilkatCrypt2Events id, keeps the advised sinks by cookie, and Run does the component's side
// of a long operation. Members that the event provider never calls throw NotImplementedException.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using CHILKATCRYPT2Lib;

namespace Stubs
{
    public class CryptComponent : IConnectionPointContainer, IConnectionPoint
    {
        private readonly SortedDictionary<int, _IChilkatCrypt2Events> sinks = new SortedDictionary<int, _IChilkatCrypt2Events>();
        private int nextCookie = 1;

        /// <summary>How many sinks are advised now.</summary>
        public int SinkCount
        {
            get { return sinks.Count; }
        }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            if (riid != typeof(_IChilkatCrypt2Events).GUID)
            {
                // CONNECT_E_NOCONNECTION, as a COM server answers for an id it has no point for.
                throw new COMException("No connection point for " + riid, unchecked((int)0x80040200));
            }
            ppCP = this;
        }

        public void Advise(object pUnkSink, out int pdwCookie)
        {
            pdwCookie = nextCookie++;
            sinks.Add(pdwCookie, (_IChilkatCrypt2Events)pUnkSink);
        }

        public void Unadvise(int dwCookie)
        {
            sinks.Remove(dwCookie);
        }

        /// <summary>
        /// For each of the steps, sends every sink PercentDone with the percentage done, then
        /// AbortCheck; stops early and returns false when a sink sets abort to non-zero.
        /// </summary>
        public bool Run(int steps)
        {
            for (int step = 1; step <= steps; step++)
            {
                foreach (_IChilkatCrypt2Events sink in new List<_IChilkatCrypt2Events>(sinks.Values))
                {
                    sink.PercentDone(step * 100 / steps);
                }
                int abort = 0;
                foreach (_IChilkatCrypt2Events sink in new List<_IChilkatCrypt2Events>(sinks.Values))
                {
                    sink.AbortCheck(ref abort);
                }
                if (abort != 0)
                {
                    return false;
                }
            }
            return true;
        }

        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
        {
            throw new NotImplementedException();
        }

        public void GetConnectionInterface(out Guid pIID)
        {
            throw new NotImplementedException();
        }

        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC)
        {
            throw new NotImplementedException();
        }

        public void EnumConnections(out IEnumConnections ppenum)
        {
            throw new NotImplementedException();
        }
    }
}
