/*
 * Handles one incoming frame on a connection that is already open, and passes connections that are
 * not yet open to the next handler in the chain. The connection's current framer reads the receive
 * buffer, and its state picks the action. A text frame raises Received, a close or oversized frame
 * marks the connection inactive, and a ping is answered with a pong that copies the ping's
 * payload.
 */
using System;
using System.Collections.Generic;

namespace Framing
{
    internal class FramedProtocolHandler : Handlers.ProtocolHandler
    {
        internal override void HandleRequest(Models.WebSocketConnection context)
        {
            if (context.isOpen)
            {
                // The frame is parsed before the size check, so GetLength reflects the frame just
                // read.
                context.SocketState.Frame.ReadFrame(context.receiveBuffer, true);
                if (context.SocketState.Frame.GetLength() > context.maxMessageSize)
                {
                    context.MarkInactive();
                    return;
                }

                switch (context.SocketState.Frame.GetState())
                {
                    case Framing.Heartbeat.ConnectionState.Text:
                        context.SocketState.RaiseReceived();
                        break;
                    // If the first MarkInactive throws, it is called once more; an exception from
                    // that second call leaves this method.
                    case Framing.Heartbeat.ConnectionState.Close:
                        try
                        {
                            context.MarkInactive();
                        }
                        catch
                        {
                            context.MarkInactive();
                        }
                        break;
                    case Framing.Heartbeat.ConnectionState.Binary:
                        //do nothing
                        break;
                    case Framing.Heartbeat.ConnectionState.Ping:
                        // The framer is put back to Text so the next read starts from the normal
                        // state; the clone taken afterwards is then switched to Pong.
                        context.SocketState.Frame.SetState(Framing.Heartbeat.ConnectionState.Text);
                        Framing.Heartbeat response = context.SocketState.Frame.Clone();
                        response.SetState(Framing.Heartbeat.ConnectionState.Pong);

                        List<ArraySegment<byte>> pingPayload = context.SocketState.Frame.UnwrapFrame();
                        foreach (var data in pingPayload)
                        {
                            // The ping's payload segments are read into the pong one after
                            // another, with false as the second argument, where incoming data uses
                            // true.
                            response.ReadFrame(data.Array, false);
                        }
                        context.SocketState.SendFrame(response, false, false);
                        break;
                    case Framing.Heartbeat.ConnectionState.Pong:
                        context.SocketState.Frame.SetState(Framing.Heartbeat.ConnectionState.Text);
                        break;
                    default:
                        break;
                }
                
                return;
            }


            this.NextHandler.Handle(context);
        }
    }
}
