// Stand-in for the phone itself: prints what the page shows as plain text (walks the element tree with VisualTreeHelper).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Phone
{
    /// <summary>
    /// The screen: "page: Class  /Uri", the title, every named element with its text or state (and unnamed texts
    /// and buttons), every list with its items numbered as the item template shows them, the app bar and its menu.
    /// Collapsed subtrees are skipped; of a Pivot only the selected item is shown.
    /// </summary>
    internal sealed class Screen
    {
        /// <summary>
        /// Turns the page the frame shows into indented plain text. Render writes the page class
        /// and URI, then a title taken from the first visible Pivot, Panorama or TextBlock named
        /// PageTitle or TitleBlock. It then walks the page's visual tree, each open popup, the
        /// frame's own texts outside the page, and the app bar. Walk gives each named element a
        /// line, and State reduces each leaf control to a short state string. List numbers a list's
        /// item containers and marks the selected one with *. The indent grows by two spaces only
        /// under pivots, panoramas, lists and popups. Each Render call fills the buffer of a new
        /// instance.
        /// </summary>
        private readonly StringBuilder text = new StringBuilder();

        public static string Render(PhoneApplicationFrame frame, PhoneApplicationPage page, Uri uri)
        {
            Screen screen = new Screen();
            if (page == null)
            {
                screen.Line(0, "page: (none)");
                return screen.text.ToString();
            }
            screen.Line(0, "page: " + page.GetType().Name + "  " + (uri == null ? "" : uri.OriginalString));
            string title = FindTitle(page);
            if (title != null)
            {
                screen.Line(0, "title: " + title);
            }
            screen.Walk(page, 0);
            foreach (Popup popup in Popup.Roots)
            {
                screen.Line(0, "popup:");
                screen.Walk(popup, 1);
            }
            List<string> notices = FrameTexts(frame, page);
            if (notices.Count > 0)
            {
                screen.Line(0, "notice: " + string.Join(" | ", notices));
            }
            screen.AppBar(page.ApplicationBar);
            return screen.text.ToString();
        }

        /// <summary>The texts an element shows: its visible TextBlocks (and check boxes within it, as [x] or [ ]), in tree order.</summary>
        public static List<string> Texts(DependencyObject root)
        {
            List<string> texts = new List<string>();
            foreach (DependencyObject node in Visible(root))
            {
                if (node is CheckBox && node != root)
                {
                    texts.Add(((CheckBox)node).IsChecked == true ? "[x]" : "[ ]");
                }
                TextBlock block = node as TextBlock;
                if (block != null && !string.IsNullOrWhiteSpace(block.Text))
                {
                    texts.Add(OneLine(block.Text));
                }
            }
            return texts;
        }

        /// <summary>The texts the frame shows around the page (e.g. a notification in the frame's template).</summary>
        private static List<string> FrameTexts(DependencyObject node, PhoneApplicationPage page)
        {
            List<string> texts = new List<string>();
            UIElement element = node as UIElement;
            if (node == page || (element != null && element.Visibility == Visibility.Collapsed))
            {
                return texts;
            }
            TextBlock block = node as TextBlock;
            if (block != null && !string.IsNullOrWhiteSpace(block.Text))
            {
                texts.Add(OneLine(block.Text));
            }
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            {
                texts.AddRange(FrameTexts(VisualTreeHelper.GetChild(node, i), page));
            }
            return texts;
        }

        /// <summary>root and its descendants, not descending into collapsed elements.</summary>
        public static IEnumerable<DependencyObject> Visible(DependencyObject root)
        {
            UIElement element = root as UIElement;
            if (element != null && element.Visibility == Visibility.Collapsed)
            {
                yield break;
            }
            yield return root;
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                foreach (DependencyObject node in Visible(VisualTreeHelper.GetChild(root, i)))
                {
                    yield return node;
                }
            }
        }

        public static string ContentText(ContentControl control)
        {
            string content = control.Content as string;
            return content ?? string.Join(" ", Texts(control));
        }

        /// <summary>The elements that realise a list's items, in item order (null when element is no list).</summary>
        public static IList<UIElement> ItemContainers(DependencyObject element)
        {
            LongListSelector longList = element as LongListSelector;
            if (longList != null)
            {
                return longList.ItemContainers;
            }
            ItemsControl list = element as ItemsControl;
            if (list != null && !(list is Pivot) && !(list is Panorama))
            {
                return list.ItemContainers;
            }
            return null;
        }

        private static string FindTitle(PhoneApplicationPage page)
        {
            foreach (DependencyObject node in Visible(page))
            {
                Pivot pivot = node as Pivot;
                if (pivot != null && pivot.Title != null)
                {
                    return OneLine(pivot.Title.ToString());
                }
                Panorama panorama = node as Panorama;
                if (panorama != null && panorama.Title != null)
                {
                    return OneLine(panorama.Title.ToString());
                }
                TextBlock block = node as TextBlock;
                if (block != null && (block.Name == "PageTitle" || block.Name == "TitleBlock"))
                {
                    return OneLine(block.Text);
                }
            }
            return null;
        }

        private void Walk(DependencyObject node, int depth)
        {
            FrameworkElement element = node as FrameworkElement;
            string name = element == null ? "" : element.Name;
            string label = string.IsNullOrEmpty(name) ? "" : name + ": ";
            if (element != null && element.Visibility == Visibility.Collapsed)
            {
                if (label.Length > 0)
                {
                    Line(depth, label + "(collapsed)");
                }
                return;
            }

            Pivot pivot = node as Pivot;
            if (pivot != null)
            {
                Line(depth, label + "pivot, items: " + Headers(pivot.Items, pivot.SelectedIndex, item => ((PivotItem)item).Header));
                if (pivot.SelectedItem is DependencyObject)
                {
                    Walk((DependencyObject)pivot.SelectedItem, depth + 1);
                }
                return;
            }
            Panorama panorama = node as Panorama;
            if (panorama != null)
            {
                Line(depth, label + "panorama, items: " + Headers(panorama.Items, panorama.SelectedIndex, item => ((PanoramaItem)item).Header));
                foreach (object item in panorama.Items)
                {
                    PanoramaItem panoramaItem = item as PanoramaItem;
                    if (panoramaItem != null && panoramaItem.Visibility != Visibility.Collapsed)
                    {
                        Line(depth + 1, "-- " + OneLine(Convert.ToString(panoramaItem.Header)) + " --");
                        Walk(panoramaItem, depth + 1);
                    }
                }
                return;
            }
            IList<UIElement> containers = ItemContainers(node);
            if (containers != null)
            {
                List(node, label, containers, depth);
                return;
            }

            string state = State(node);
            if (state != null)
            {
                if (state.Length > 0 || label.Length > 0)
                {
                    Line(depth, label + state + Disabled(node));
                }
                return;
            }
            if (label.Length > 0 && !(node is PivotItem) && !(node is PanoramaItem))
            {
                Line(depth, label + node.GetType().Name + Disabled(node));
            }
            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++)
            {
                Walk(VisualTreeHelper.GetChild(node, i), depth);
            }
        }

        /// <summary>The state of a leaf element ("" for an empty text), or null for elements to descend into.</summary>
        private static string State(DependencyObject node)
        {
            TextBlock block = node as TextBlock;
            if (block != null)
            {
                return string.IsNullOrWhiteSpace(block.Text) ? "" : Quote(block.Text);
            }
            TextBox box = node as TextBox;
            if (box != null)
            {
                return "text box " + Quote(box.Text);
            }
            PropertyInfo password = node.GetType().GetProperty("Password");
            if (password != null && node is Control)
            {
                string value = password.GetValue(node) as string ?? "";
                return "password box (" + value.Length + " characters)";
            }
            ToggleSwitch toggle = node as ToggleSwitch;
            if (toggle != null)
            {
                return "switch " + Quote(Convert.ToString(toggle.Header)) + (toggle.IsChecked == true ? " on" : " off");
            }
            ToggleButton check = node as ToggleButton;
            if (check != null)
            {
                return "check box " + Quote(ContentText(check)) + (check.IsChecked == true ? " [x]" : " [ ]");
            }
            ButtonBase button = node as ButtonBase;
            if (button != null)
            {
                return (button is HyperlinkButton ? "link " : "button ") + Quote(ContentText(button));
            }
            WebBrowser browser = node as WebBrowser;
            if (browser != null)
            {
                return "web browser " + (browser.Source == null ? "(blank)" : browser.Source.OriginalString);
            }
            PerformanceProgressBar progress = node as PerformanceProgressBar;
            if (progress != null)
            {
                return progress.IsIndeterminate ? "progress (running)" : "progress (stopped)";
            }
            Image image = node as Image;
            if (image != null)
            {
                BitmapImage bitmap = image.Source as BitmapImage;
                return "image" + (bitmap != null && bitmap.UriSource != null ? " " + bitmap.UriSource.OriginalString : "");
            }
            return null;
        }

        private void List(DependencyObject list, string label, IList<UIElement> containers, int depth)
        {
            object selected = null;
            int selectedIndex = -1;
            Selector selector = list as Selector;
            if (selector != null)
            {
                selectedIndex = selector.SelectedIndex;
            }
            LongListSelector longList = list as LongListSelector;
            if (longList != null)
            {
                selected = longList.SelectedItem;
            }
            string kind = list is ListPicker ? "picker" : "list";
            Line(depth, label + kind + ", " + containers.Count + (containers.Count == 1 ? " item" : " items") + Disabled(list));

            // A LongListSelector shows group headers between its items; other lists show their items.
            List<DependencyObject> shown = new List<DependencyObject>();
            if (longList != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(list); i++)
                {
                    shown.Add(VisualTreeHelper.GetChild(list, i));
                }
            }
            else
            {
                shown.AddRange(containers);
            }
            foreach (DependencyObject child in shown)
            {
                int position = containers.IndexOf(child as UIElement);
                if (position < 0)
                {
                    List<string> header = Texts(child);
                    if (header.Count > 0)
                    {
                        Line(depth + 1, "-- " + string.Join(" | ", header) + " --");
                    }
                    continue;
                }
                UIElement container = containers[position];
                if (container == null || container.Visibility == Visibility.Collapsed)
                {
                    continue;
                }
                bool isSelected = position == selectedIndex || (longList != null && selected != null && Equals(longList.FlatItems[position], selected));
                List<string> texts = Texts(container);
                Line(depth + 1, "[" + position + "]" + (isSelected ? "* " : " ") + (texts.Count == 0 ? "(no text)" : string.Join(" | ", texts)));
            }
        }

        private void AppBar(IApplicationBar bar)
        {
            if (bar == null)
            {
                return;
            }
            if (!bar.IsVisible)
            {
                Line(0, "app bar: (hidden)");
                return;
            }
            if (bar.Buttons.Count > 0)
            {
                Line(0, "app bar: " + string.Join(" | ", bar.Buttons.OfType<IApplicationBarMenuItem>().Select(ItemText)));
            }
            if (bar.MenuItems.Count > 0)
            {
                Line(0, "menu: " + string.Join(" | ", bar.MenuItems.OfType<IApplicationBarMenuItem>().Select(ItemText)) + (bar.IsMenuEnabled ? "" : " (menu disabled)"));
            }
        }

        private static string ItemText(IApplicationBarMenuItem item)
        {
            return item.Text + (item.IsEnabled ? "" : " (disabled)");
        }

        private static string Headers(IList items, int selectedIndex, Func<object, object> header)
        {
            List<string> headers = new List<string>();
            for (int i = 0; i < items.Count; i++)
            {
                string text = items[i] is UIElement ? OneLine(Convert.ToString(header(items[i]))) : OneLine(Convert.ToString(items[i]));
                headers.Add("[" + i + "]" + (i == selectedIndex ? "* " : " ") + text);
            }
            return string.Join(" | ", headers);
        }

        private static string Disabled(DependencyObject node)
        {
            Control control = node as Control;
            return control != null && !control.IsEnabled ? " (disabled)" : "";
        }

        private static string Quote(string value)
        {
            return "\"" + OneLine(value) + "\"";
        }

        private static string OneLine(string value)
        {
            return (value ?? "").Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Trim();
        }

        private void Line(int depth, string line)
        {
            text.Append(' ', depth * 2).Append(line).Append('\n');
        }
    }
}
