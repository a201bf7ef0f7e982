// Stand-in for the AvalonDock docking library, which can't be had here. It holds only what the
// application uses: a document area shown as tabs, and a serializer that saves and restores which
// documents are open, their order and the active one.
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using Xceed.Wpf.AvalonDock.Layout;

namespace Xceed.Wpf.AvalonDock
{
    /// <summary>
    /// Shows each item of ItemsSource as a tab; the view gives the header (title, icon, close
    /// button) and content templates, and binds SelectedItem to the active document.
    /// </summary>
    public class DockingManager : TabControl
    {
        /// <summary>
        /// A document is known by its ContentId property, so a saved layout can find it again.
        /// </summary>
        static string ContentId(object item)
        {
            return TypeDescriptor.GetProperties(item)["ContentId"]?.GetValue(item)?.ToString();
        }

        /// <summary>
        /// Reading gives the open documents in tab order; setting moves the documents it names into
        /// that order and activates the one it marks. Documents it doesn't name keep their place
        /// after those.
        /// </summary>
        public LayoutRoot Layout
        {
            get
            {
                var layout = new LayoutRoot();
                layout.ContentIds.AddRange(Items.Cast<object>().Select(ContentId));
                layout.ActiveContentId = SelectedItem == null ? null : ContentId(SelectedItem);
                return layout;
            }
            set
            {
                var documents = ItemsSource as IList;
                if (documents == null)
                    return;
                int position = 0;
                foreach (string id in value.ContentIds)
                {
                    object item = documents.Cast<object>().FirstOrDefault(d => ContentId(d) == id);
                    if (item == null)
                        continue;
                    documents.Remove(item);
                    documents.Insert(position++, item);
                }
                object active = documents.Cast<object>().FirstOrDefault(d => ContentId(d) == value.ActiveContentId);
                if (active != null)
                    SelectedItem = active;
            }
        }
    }
}
