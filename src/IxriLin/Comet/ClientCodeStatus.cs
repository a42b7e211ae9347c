/*
 * Serializable record of a client's session ID, client ID and new-connection flag, with a
 * ClientStatus for each unique ID.
 */
using System;
using System.Collections.Generic;

namespace IxriLin.Comet
{
    [Serializable()]
    class ClientCodeStatus
    {
        public string SessionId;
        public bool NewConnection;
        public string ClientId;
        public Dictionary<string, ClientStatus> uniqueIds;
        
        public ClientCodeStatus()
        {
            SessionId = string.Empty;
            NewConnection = true;
            ClientId = string.Empty;
            uniqueIds = new Dictionary<string, ClientStatus>();
        }

        /// <summary>
        /// ClientId is set to empty and then to clientId, so this matches the parameterless
        /// constructor except for ClientId.
        /// </summary>
        public ClientCodeStatus(string clientId)
        {
            SessionId = string.Empty;
            NewConnection = true;
            ClientId = string.Empty;
            uniqueIds = new Dictionary<string, ClientStatus>();
            ClientId = clientId;
        }
    }
}
