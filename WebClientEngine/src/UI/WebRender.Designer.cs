namespace WebClientEngine.UI {
    partial class WebRender
    {
        #region Component Designer generated code

private void InitializeComponent()
{
            this.SuspendLayout();
            // 
            // WebRender
            // 
            this.ResumeLayout(false);

}
#endregion
}
}
