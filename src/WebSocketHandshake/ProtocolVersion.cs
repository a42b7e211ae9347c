namespace WebSocketHandshake
{
    /// <summary>
    /// What a socket connection's first request asks for: Http11 takes the older key1/key2 draft
    /// with 0x00/0xFF framing, WebSocket the RFC 6455 handshake and framing.
    /// </summary>
    internal enum ProtocolVersion
    {
        Http11,
        WebSocket,
        Unsupported
    }
}
