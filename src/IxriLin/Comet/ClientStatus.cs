/*
 * Records when a client last operated.
 */
using System;

namespace IxriLin.Comet
{
    [Serializable()]
    class ClientStatus
    {
        internal DateTime lastOperation;

        public ClientStatus()
        {
            // Unless ReservedFlag is set, the time starts half a ListenerTimeout earlier, e.g.
            // 30000 gives 15000 ms before now.
            if (!CometSettings.ReservedFlag)
                lastOperation = DateTime.Now.AddMilliseconds((CometSettings.ListenerTimeout / 2) * -1);
            else
                lastOperation = DateTime.Now;
        }
    }
}
