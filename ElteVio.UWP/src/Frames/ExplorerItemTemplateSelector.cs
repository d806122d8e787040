#pragma warning disable CS1591

namespace ElteVio.UWP.Frames
{
    public sealed class ExplorerItemTemplateSelector : global::Windows.UI.Xaml.Controls.DataTemplateSelector
    {
        public Windows.UI.Xaml.DataTemplate FolderTemplate { get; set; }

        public Windows.UI.Xaml.DataTemplate FileTemplate { get; set; }

        protected override sealed global::Windows.UI.Xaml.DataTemplate SelectTemplateCore(object item)
        {
            if (
         ((Models.PathDisplay)((Microsoft.UI.Xaml.Controls.TreeViewNode)item).Content).DataType != Models.FileType.Folder)
                return FileTemplate;
            return FolderTemplate;

        }
    }
}

#pragma warning restore CS1591
