/*
 * Picks the tree view template for each node: content whose DataType is Folder gets
 * FolderTemplate, and every other type gets FileTemplate.
 */
using ElteVio.UWP.Models;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using TreeViewNode = Microsoft.UI.Xaml.Controls.TreeViewNode;

namespace ElteVio.UWP.Frames
{
    public sealed class ExplorerItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate FolderTemplate { get; set; }

        public DataTemplate FileTemplate { get; set; }

        protected override sealed DataTemplate SelectTemplateCore(object item)
        {
            // The item must be a TreeViewNode holding a PathDisplay, or the casts throw.
            if (((PathDisplay)((TreeViewNode)item).Content).DataType != FileType.Folder)
                return FileTemplate;
            return FolderTemplate;

        }
    }
}
