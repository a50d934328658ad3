/*
 * Holds one process-wide online flag that starts as connected. SetConnectionFailure and
 * SetConnectionSuccess change it under a lock on the NetworkStatus type and log only when the
 * value actually changes.
 */
using Dordetia.Common;
using System.Reflection;

namespace RensaRex
{
    class NetworkStatus
    {
        private static volatile bool _connected = true;
        public static bool Connected
        {
            get
            {
                lock (typeof(NetworkStatus))
                {
                    return _connected;
                }
            }
        }
        public static void SetConnectionFailure()
        {
            lock (typeof(NetworkStatus))
            {
                // Because logging happens only on a change, repeated failures produce a single
                // offline entry.
                if (_connected)
                {
                    Log.Write(MethodBase.GetCurrentMethod(), "オフラインになりました。", null, "");
                }
                _connected = false;
            }
        }
        public static void SetConnectionSuccess()
        {
            lock (typeof(NetworkStatus))
            {
                if (!_connected)
                {
                    Log.Write(MethodBase.GetCurrentMethod(), "オンラインになりました。", null, "");
                }
                _connected = true;
            }
        }
    }
}
