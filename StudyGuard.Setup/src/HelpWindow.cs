/*
 * Renders an offline guide in a window with a fixed navigation column on the left and a
 * FlowDocumentScrollViewer on the right. The constructor opens the guide stream and passes it to
 * BuildDocument, which walks the direct children of /html/body/main and turns headings, paragraphs
 * and lists into FlowDocument blocks. For each h2, BuildDocument calls back so the constructor can
 * add a navigation button that scrolls to that same paragraph. ParagraphFor and AddText
 * recursively map a few inline elements to WPF inlines. If opening or parsing throws, a fixed
 * message document replaces the guide.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml;

namespace StudyGuard
{
    public sealed class HelpWindow : Window
    {
        /// <summary>
        /// Shows either the document built from the guide or the fallback message set in the catch.
        /// </summary>
        private readonly FlowDocumentScrollViewer reader = new FlowDocumentScrollViewer();
        /// <summary>
        /// Filled with one button per h2 by the BuildDocument callback, and hosted inside the left
        /// ScrollViewer.
        /// </summary>
        private readonly StackPanel contents = new StackPanel();

        public HelpWindow()
        {
            Title = "珅泽守护 · 家长使用指南";
            Width = 1020;
            Height = 780;
            MinWidth = 760;
            MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(244, 247, 252));
            FontFamily = new FontFamily("Microsoft YaHei UI, Microsoft YaHei, Segoe UI");
            Foreground = new SolidColorBrush(Color.FromRgb(23, 37, 65));

            // Column 0 is fixed at 218 pixels for navigation, and column 1 takes the remaining
            // width for the reader.
            var root = new Grid { Background = Background };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(218) });
            root.ColumnDefinitions.Add(new ColumnDefinition());

            var nav = new DockPanel
            {
                Background = Brushes.White,
                Margin = new Thickness(0, 0, 1, 0)
            };
            var title = new TextBlock
            {
                Text = "家长使用指南\n离线文档 · 按章节查看",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(20, 24, 14, 20),
                LineHeight = 25
            };
            // The title is docked to the top, so the ScrollViewer added after it fills the rest of
            // the DockPanel as its last child.
            DockPanel.SetDock(title, Dock.Top);
            nav.Children.Add(title);
            nav.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = contents
            });
            root.Children.Add(nav);

            reader.IsToolBarVisible = true;
            reader.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            reader.Background = Brushes.White;
            reader.Margin = new Thickness(18);
            Grid.SetColumn(reader, 1);
            root.Children.Add(reader);
            Content = root;

            // Any failure ends in the catch and shows a fixed message instead of the guide, such
            // as a missing resource and file, malformed XML, a missing main element or a guide
            // with no usable blocks.
            try {
                using (var stream = OpenGuide()) {
                    // The callback runs while the document is being built, in document order, so
                    // the buttons appear in the same order as the h2 headings.
                    reader.Document = BuildDocument(stream, (heading, paragraph) => {
                        var button = new Button {
                            Content = new TextBlock {
                                Text = heading,
                                TextWrapping = TextWrapping.Wrap
                            },
                            HorizontalContentAlignment = HorizontalAlignment.Left,
                            Background = Brushes.Transparent,
                            BorderThickness = new Thickness(0),
                            Padding = new Thickness(16, 10, 12, 10),
                            Margin = new Thickness(6, 0, 6, 4),
                            Cursor = System.Windows.Input.Cursors.Hand,
                            FontSize = 12
                        };
                        // Scrolling works because the captured paragraph is the same object that
                        // BuildDocument adds to reader.Document.
                        button.Click += delegate { paragraph.BringIntoView(); };
                        contents.Children.Add(button);
                    });
                }
            } catch {
                reader.Document = new FlowDocument(new Paragraph(new Run(
                    "使用指南暂时无法读取。请从完整安装包修复程序，或打开安装目录的 assets/parent-guide.html 阅读离线指南。修复前请保留家长密码和现有数据。"))) {
                    FontSize = 16,
                    PagePadding = new Thickness(28)
                };
            }
        }

        /// <summary>
        /// Tries the embedded resource first and falls back to assets/parent-guide.html under the
        /// application base directory. A missing file makes the FileStream constructor throw, and
        /// the caller disposes the returned stream.
        /// </summary>
        private static Stream OpenGuide()
        {
            var embedded = typeof(HelpWindow).Assembly.GetManifestResourceStream("StudyGuard.ParentGuide");
            if (embedded != null) return embedded;
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "parent-guide.html");
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// onHeading may be null, and it receives only h2 headings. Content not directly under
        /// /html/body/main is never read.
        /// </summary>
        public static FlowDocument BuildDocument(Stream source, Action<string, Paragraph> onHeading)
        {
            if (source == null) throw new ArgumentNullException("source");
            // Prohibiting DTDs and clearing the resolver keeps the guide from loading external
            // entities. The file must be well-formed XHTML, because unclosed tags or HTML named
            // entities such as &nbsp; make the load throw.
            var settings = new XmlReaderSettings {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 262144,
                IgnoreComments = true
            };
            // The resolver is cleared on the document as well as on the reader settings.
            var xml = new XmlDocument { XmlResolver = null };
            using (var reader = XmlReader.Create(source, settings)) xml.Load(reader);
            // The path is case-sensitive and uses unprefixed names, so it only matches html, body
            // and main elements that are in no namespace.
            var main = xml.SelectSingleNode("/html/body/main");
            if (main == null) throw new InvalidDataException("使用指南格式不正确。");

            var document = new FlowDocument {
                FontFamily = new FontFamily("Microsoft YaHei UI, Microsoft YaHei, Segoe UI"),
                FontSize = 15,
                LineHeight = 27,
                PagePadding = new Thickness(28),
                Background = Brushes.White,
                Foreground = new SolidColorBrush(Color.FromRgb(23, 37, 65))
            };
            // Only direct children of main are converted. Other elements such as div or table are
            // skipped along with everything nested inside them.
            foreach (XmlNode child in main.ChildNodes) {
                var name = child.Name;
                // All four start with ParagraphFor's 12-pixel bottom margin, and each heading
                // branch below replaces it.
                if (name == "h1" || name == "h2" || name == "h3" || name == "p") {
                    var paragraph = ParagraphFor(child);
                    if (name == "h1") {
                        paragraph.FontSize = 27;
                        paragraph.FontWeight = FontWeights.Bold;
                        paragraph.Margin = new Thickness(0, 0, 0, 18);
                    }
                    if (name == "h2") {
                        paragraph.FontSize = 21;
                        paragraph.FontWeight = FontWeights.Bold;
                        paragraph.Foreground = new SolidColorBrush(Color.FromRgb(49, 91, 235));
                        paragraph.Margin = new Thickness(0, 30, 0, 14);
                        // InnerText joins all descendant text, so a heading written as Step
                        // <strong>one</strong> passes "Step one" to the callback.
                        if (onHeading != null) onHeading(child.InnerText, paragraph);
                    }
                    if (name == "h3") {
                        paragraph.FontSize = 16;
                        paragraph.FontWeight = FontWeights.SemiBold;
                        paragraph.Margin = new Thickness(0, 20, 0, 8);
                    }
                    document.Blocks.Add(paragraph);
                } else if (name == "ul" || name == "ol") {
                    var list = new System.Windows.Documents.List {
                        MarkerStyle = name == "ol" ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                        Margin = new Thickness(0, 6, 0, 16),
                        Padding = new Thickness(26, 0, 0, 0)
                    };
                    // Only li children become items. A list nested inside an li is dropped,
                    // because AddText does not handle ul or ol.
                    foreach (XmlNode item in child.ChildNodes) {
                        if (item.Name == "li") list.ListItems.Add(new ListItem(ParagraphFor(item)));
                    }
                    document.Blocks.Add(list);
                }
            }
            // A main element whose children are all unsupported produces zero blocks and is
            // treated as an empty guide.
            if (document.Blocks.Count == 0) throw new InvalidDataException("使用指南为空。");
            return document;
        }

        private static Paragraph ParagraphFor(XmlNode node)
        {
            var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 12) };
            AddText(paragraph.Inlines, node);
            return paragraph;
        }

        private static void AddText(InlineCollection target, XmlNode parent)
        {
            // Only Text and CDATA nodes and the elements listed below produce output. Other
            // elements are dropped together with their contents.
            foreach (XmlNode node in parent.ChildNodes) {
                if (node.NodeType == XmlNodeType.Text || node.NodeType == XmlNodeType.CDATA) {
                    target.Add(new Run(node.Value));
                } else if (node.Name == "br") {
                    target.Add(new LineBreak());
                } else if (node.Name == "strong") {
                    var strong = new Bold();
                    AddText(strong.Inlines, node);
                    target.Add(strong);
                } else if (node.Name == "code") {
                    // InnerText flattens any markup inside code, so nested strong text loses its
                    // bold here.
                    target.Add(new Run(node.InnerText) {
                        Background = new SolidColorBrush(Color.FromRgb(238, 243, 255))
                    });
                } else if (node.Name == "span" || node.Name == "em" || node.Name == "a") {
                    AddText(target, node);
                }
            }
        }
    }
}
