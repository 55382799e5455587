using System.Collections.Generic;

namespace WebClientEngine.UI
{
    /// <summary>
    /// What FolderBrowserDialogFilter asks of its dialog: the root of the tree, the folders kept
    /// out of it and the folders shown but not selectable.
    /// </summary>
    public interface IBrowserDialogFilter
    {
        string Root { get; }
        List<string> InvalidDirectories { get; }
        List<string> NonSelectableDirectories { get; }
    }
}
