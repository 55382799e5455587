using System;

namespace WebClientEngine.UI
{
    /// <summary>
    /// Represents the method that will handle the Close event of a form.
    /// </summary>
    public delegate void ClosingEventHandler(object sender, System.EventArgs e);
}
