<%@ Page Language="C#" %>
<script runat="server">
    // The upload target: hands its request to the library, which saves the posted files through
    // CometWorker.OnFileUpload and renders the upload form into this page.
    protected void Page_Load(object sender, EventArgs e)
    {
        new IxriLin.Comet.IxriLinHandler().BeginProcessRequest(Context, null, null);
    }
</script>
