/*
 * Serializable message record; the constructor makes serverId empty and parameters an empty list,
 * so neither starts null.
 */
using System;
using System.Collections.Generic;

namespace IxriLin.Cube
{
    [Serializable()]
    public class Message
    {
        public string serverId;
        public int task;
        public int reason;
        public List<object> parameters;

        public Message()
        {
            serverId = string.Empty;
            parameters = new List<object>();
        }
    }
}
