/*
 * Declares a resource-type enum and the callback signatures for connections, client lifecycle,
 * errors and file uploads.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web;
using IxriLin.CustomConfig;
using System.Xml.Xsl;
using IxriLin.Cube;
using System.Drawing.Drawing2D;

namespace IxriLin.Comet
{
    public enum ResourceType { Image, Video, Text }
    public delegate void OnConnection(DesktopClient c);
    /// <summary>
    /// Because classList is passed by ref, a handler may replace the whole dictionary, and the
    /// caller sees the new instance.
    /// </summary>
    public delegate void FirstJointObjects(ConnectionDetails details, string jointId, ref Dictionary<string, object> classList);
    public delegate void DefineClassObjects(ConnectionDetails details, ref Dictionary<string, object> classList);
    public delegate void ClientJoinDelegate(ConnectionDetails details, string jointId, ref Dictionary<string, object> classList);
    /// <summary>
    /// The handler gives its verdict by assigning accepted, which the caller reads after the call.
    /// </summary>
    public delegate void DecisionDelegate(ConnectionDetails details, ref bool accepted);
    public delegate void ClientCreatedDelegate(string clientId);
    public delegate void ClientDisconnectedDelegate(string clientId);
    public delegate void OnError(DesktopClient c, string errorMessage);
    /// <summary>
    /// Because file is passed by ref, a handler may substitute a different HttpFile object.
    /// </summary>
    public delegate void OnFileUploadRequest(ref HttpFile file);
}
