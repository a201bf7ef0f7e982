// Part of the stand-in for the AvalonDock docking library (see DockingManager.cs).
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Xceed.Wpf.AvalonDock.Layout.Serialization
{
    /// <summary>
    /// Writes a docking manager's layout as an XML declaration line followed by a LayoutRoot
    /// element with one LayoutDocument per open document, and reads it back.
    /// </summary>
    public class XmlLayoutSerializer
    {
        readonly DockingManager manager;

        public XmlLayoutSerializer(DockingManager manager)
        {
            this.manager = manager;
        }

        public void Serialize(TextWriter writer)
        {
            LayoutRoot layout = manager.Layout;
            var root = new XElement("LayoutRoot", layout.ContentIds.Select(id => new XElement("LayoutDocument",
                new XAttribute("ContentId", id ?? ""),
                id == layout.ActiveContentId ? new XAttribute("IsActive", true) : null)));
            new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(writer);
        }

        public void Deserialize(TextReader reader)
        {
            var layout = new LayoutRoot();
            foreach (XElement document in XDocument.Load(reader).Root.Elements("LayoutDocument"))
            {
                string id = (string)document.Attribute("ContentId");
                layout.ContentIds.Add(id);
                if ((bool?)document.Attribute("IsActive") == true)
                    layout.ActiveContentId = id;
            }
            manager.Layout = layout;
        }
    }
}
