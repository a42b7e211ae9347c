/*
 * Lists four event kinds for client connection, creation and joining.
 */
using System.Web;
using System.Xml.Xsl;

namespace IxriLin.CustomConfig {
    public enum EventTypes { ClientConnected, ClientCreated, FirstJoint, ClientJoined }
}
