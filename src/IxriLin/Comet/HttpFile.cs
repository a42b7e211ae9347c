/*
 * Wraps one uploaded file from an ASP.NET request, together with the client and control ids needed
 * to report save progress back to a comet client. The constructor keeps only the part of the
 * posted name after the last backslash as FileName. SaveAs first tells the client's progress
 * object that saving has started. It then deletes any file already at the target and writes the
 * upload there. If either step throws, a second script reporting a false result is sent. Dispose
 * closes the posted input stream and ignores any error from doing so.
 */
using System;
using System.Runtime.CompilerServices;

namespace IxriLin.Comet
{
    // Contains posted files data
    public class HttpFile : IDisposable
    {
        System.Web.HttpPostedFile file;
        string clientId;
        string controlId;
        /// <summary>
        /// Backing field for Sender; it is internal, so other code in the assembly can set it
        /// directly without the property.
        /// </summary>
        internal object senderValue;
        string fileName;
        string serverMapPath;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public HttpFile(ref System.Web.HttpPostedFile file, string mapPath, string clientId, string controlId)
        {
            this.file = file;
            // Browsers may post a full client path, so only the last backslash-separated segment
            // is kept: "C:\docs\a.txt" gives "a.txt", and a name with no backslash stays whole.
            string[] fileNameDivided = this.file.FileName.Split(new char[] { '\\' });
            this.fileName = fileNameDivided[fileNameDivided.Length - 1];
            this.serverMapPath = mapPath;
            this.clientId = clientId;
            this.controlId = controlId;
        }

        public object Sender
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.senderValue; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.senderValue = value; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            try
            {
                // Exceptions from closing are swallowed, so Dispose can be called when the stream
                // is already closed or unavailable.
                this.file.InputStream.Close();
            }
            catch (Exception) { }
        }

        public string ClientId
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.clientId; }
        }

        public string FileName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.fileName; }
        }

        public string ServerMapPath
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.serverMapPath; }
        }

        public long ContentLength
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.file.ContentLength; }
        }

        public string ContentType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.file.ContentType; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveAs(string fileName)
        {
            // The progress notification goes out before any disk work, so the client sees the save
            // start even if it later fails.
            CometWorker.SendToClient(this.clientId, "window.ixrilin.progresses['" + this.controlId + "'].setProgressValueBySaveAs();");
            System.Threading.Thread.Sleep(5);
            try
            {
                // Removing an existing file first means the upload replaces it rather than
                // depending on how HttpPostedFile.SaveAs treats an existing target.
                if (System.IO.File.Exists(fileName))
                {
                    System.IO.File.Delete(fileName);
                }
                this.file.SaveAs(fileName);
            }
            catch (Exception)
            {
                // Reached on any exception from Delete or SaveAs; a successful save sends no
                // second message from here.
                CometWorker.SendToClient(this.clientId, JSON.Method("window.ixrilin.progresses['" + this.controlId + "'].setProgressValueAfterSaveAs", new object[] { "'result'", false }));
            }
        }
    }
}
