// Stand-in for the Android device's screen: what the app shows, as text, and what a user can touch on it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.StandIn;
using Xamarin.Forms;

namespace Android.Launcher
{
    /// <summary>One thing on the screen: its printed line and what touching or typing into it does.</summary>
    sealed class Target
    {
        public string Line;
        public string Value;
        public string Id;
        public string[] Texts = new string[0];
        public Action Tap;
        public Action<string> Type;
    }

    static class Screen
    {
        /// <summary>The targets of the screen in order, topmost layer first (popups, then the page); run on the main loop.</summary>
        public static List<Target> Targets()
        {
            var targets = new List<Target>();
            foreach (var popup in FormsScreen.Popups.Reverse())
            {
                targets.Add(new Target { Line = "popup " + popup.GetType().Name + Quoted(popup.Title) });
                Walk(popup, targets, "  ");
            }
            int covered = targets.Count;
            var page = FormsScreen.CurrentPage;
            if (page == null) return targets;
            var bar = FormsScreen.ModalStack.LastOrDefault() ?? Application.Current?.MainPage;
            bool hasBar = bar is NavigationPage && NavigationPage.GetHasNavigationBar(page);
            targets.Add(new Target { Line = "page " + page.GetType().Name + (hasBar ? Quoted(page.Title) : "") + (page.IsBusy ? " (busy)" : "") });
            var items = Ancestors(page).SelectMany(p => p.ToolbarItems).ToList();
            if (hasBar && items.Count > 0)
            {
                targets.Add(new Target { Line = "toolbar: " + string.Join(" | ", items.Select(i => i.Text)) });
                // Order is never checked, so every toolbar item is listed and can be tapped at
                // once, while Android puts secondary items behind the overflow menu.
                targets.AddRange(items.Select(i => new Target
                {
                    Id = i.AutomationId,
                    Texts = new[] { i.Text },
                    Tap = ((IMenuItemController)i).IsEnabled ? ((IMenuItemController)i).Activate : null,
                }));
            }
            Walk(page, targets, "");
            // A popup covers the page: what is below it cannot be touched.
            foreach (var target in covered > 0 ? targets.Skip(covered) : new Target[0])
            {
                target.Tap = null;
                target.Type = null;
            }
            return targets;
        }

        static IEnumerable<Page> Ancestors(Page page)
        {
            for (Element e = page; e is Page p; e = e.Parent)
            {
                yield return p;
            }
        }

        static string Quoted(string text) => string.IsNullOrEmpty(text) ? "" : " \"" + text + "\"";

        static string Named(string kind, Element e) => kind + (string.IsNullOrEmpty(e.AutomationId) ? "" : " #" + e.AutomationId);

        static void Walk(Element element, List<Target> targets, string indent)
        {
            if (element is VisualElement v && !v.IsVisible) return;
            var target = Describe(element, targets, indent);
            if (target != null)
            {
                target.Id = element.AutomationId;
                targets.Add(target);
                if (target.Line != null) target.Line = indent + target.Line;
            }
            if (element is ListView) return;
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                Walk(child, targets, indent);
            }
        }

        static Target Describe(Element element, List<Target> targets, string indent)
        {
            // Only the first TapGestureRecognizer of a view is used, and SendTapped does not look
            // at NumberOfTapsRequired, so a recognizer that wants a double tap fires on one tap
            // here.
            var tap = (element as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
            Action tapped = tap == null ? null : () => tap.SendTapped((View)element);
            switch (element)
            {
                case Label label:
                    var text = label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;
                    return new Target { Line = Named("label", label) + ": " + text, Value = text, Texts = new[] { text }, Tap = tapped };
                case Entry entry:
                    return Input(Named("entry", entry), entry, entry.Text, entry.Placeholder, entry.IsPassword);
                case Editor editor:
                    return Input(Named("editor", editor), editor, editor.Text, editor.Placeholder, false);
                case Button button:
                    return new Target
                    {
                        Line = Named("button", button) + (string.IsNullOrEmpty(button.Text) ? "" : ": " + button.Text) + (button.IsEnabled ? "" : " (disabled)"),
                        Value = button.Text,
                        Texts = new[] { button.Text },
                        Tap = button.IsEnabled ? ((IButtonController)button).SendClicked : null,
                    };
                case ImageButton imageButton:
                    return new Target
                    {
                        Line = Named("imagebutton", imageButton) + Source(imageButton.Source),
                        Tap = imageButton.IsEnabled ? ((IButtonController)imageButton).SendClicked : null,
                    };
                case Image image:
                    // Unlike a real screen, an image without an AutomationId is left out
                    // completely: it is neither printed nor tappable.
                    return string.IsNullOrEmpty(image.AutomationId) ? null : new Target { Line = Named("image", image) + Source(image.Source), Tap = tapped };
                case Switch toggle:
                    return new Target
                    {
                        Line = Named("switch", toggle) + (toggle.IsToggled ? ": on" : ": off"),
                        Value = toggle.IsToggled ? "on" : "off",
                        Tap = () => ((IElementController)toggle).SetValueFromRenderer(Switch.IsToggledProperty, !toggle.IsToggled),
                    };
                case ProgressBar progress:
                    var value = progress.Progress.ToString("0.00", CultureInfo.InvariantCulture);
                    return new Target { Line = Named("progress", progress) + ": " + value, Value = value };
                case ActivityIndicator indicator:
                    return indicator.IsRunning ? new Target { Line = Named("activity", indicator) + ": running" } : null;
                case ListView list:
                    List(list, targets, indent);
                    return null;
                case Layout _:
                case BoxView _:
                case Page _:
                    return tapped == null ? null : new Target { Line = Named(element.GetType().Name, element) + " (tappable)", Tap = tapped };
                case View view:
                    return new Target { Line = Named(view.GetType().Name, view), Tap = tapped };
                default:
                    return null;
            }
        }

        static string Source(ImageSource source) => source is FileImageSource file ? ": " + file.File : "";

        static Target Input(string name, InputView view, string text, string placeholder, bool password)
        {
            var shown = string.IsNullOrEmpty(text) ? "[" + placeholder + "]" : password ? new string('•', text.Length) : text;
            return new Target
            {
                Line = name + ": " + shown + (view.IsEnabled && !view.IsReadOnly ? "" : " (read-only)"),
                Value = shown,
                Texts = new[] { placeholder },
                Type = view.IsEnabled && !view.IsReadOnly ? value => ((IElementController)view).SetValueFromRenderer(InputView.TextProperty, value) : (Action<string>)null,
            };
        }

        /// <summary>A list and its rows: each row shows its cell's texts, and touching it taps the row.</summary>
        static void List(ListView list, List<Target> targets, string indent)
        {
            var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            targets.Add(new Target { Line = indent + Named("list", list) + $" ({cells.Count} rows)", Id = list.AutomationId });
            for (int i = 0; i < cells.Count; i++)
            {
                var cell = cells[i];
                var inner = new List<Target>();
                // Only text cells (including image cells, since ImageCell derives from TextCell)
                // and view cells give a row its texts, so any other cell, such as a switch or
                // entry cell, prints as an empty row with nothing inside to tap or type into.
                switch (cell)
                {
                    case TextCell textCell:
                        inner.Add(new Target { Line = textCell.Text, Value = textCell.Text, Texts = new[] { textCell.Text } });
                        if (!string.IsNullOrEmpty(textCell.Detail)) inner.Add(new Target { Line = textCell.Detail, Value = textCell.Detail, Texts = new[] { textCell.Detail } });
                        break;
                    case ViewCell viewCell when viewCell.View != null:
                        Walk(viewCell.View, inner, "");
                        break;
                }
                int index = i;
                targets.Add(new Target
                {
                    Line = indent + "  row " + i + ": " + string.Join(" | ", inner.Where(t => t.Line != null).Select(t => t.Value ?? t.Line)),
                    Texts = inner.SelectMany(t => t.Texts).ToArray(),
                    Tap = () => ((IListViewController)list).NotifyRowTapped(index, cell),
                });
                // Buttons and tappable views inside a row answer by themselves.
                targets.AddRange(inner.Where(t => t.Tap != null || t.Type != null).Select(t => new Target { Id = t.Id, Texts = t.Texts, Tap = t.Tap, Type = t.Type }));
            }
        }

        /// <summary>The whole screen as text lines: the app (or what covers it), prompts, passing lines, notifications.</summary>
        public static List<string> Print()
        {
            var lines = new List<string>();
            switch (AndroidDevice.State)
            {
                case AppState.NotRunning:
                    lines.Add("home screen (app not running)");
                    break;
                case AppState.Resumed:
                case AppState.Paused when AndroidDevice.Away == null:
                    lines.AddRange(Targets().Where(t => t.Line != null).Select(t => t.Line));
                    break;
                default:
                    lines.Add(AndroidDevice.Away ?? "home screen (app in background)");
                    break;
            }
            foreach (var prompt in DeviceScreen.Prompts)
            {
                lines.Add("prompt" + Quoted(prompt.Title) + (string.IsNullOrEmpty(prompt.Message) ? "" : ": " + prompt.Message)
                    + " " + string.Join(" ", prompt.Buttons.Select(b => "[" + b + "]")));
            }
            lines.AddRange(DeviceScreen.TakeShown());
            foreach (var n in AndroidDevice.Notifications)
            {
                lines.Add("notification " + n.Id + ": " + n.Title + (string.IsNullOrEmpty(n.Text) ? "" : " - " + n.Text));
            }
            if (!string.IsNullOrEmpty(DeviceScreen.Clipboard)) lines.Add("clipboard: " + DeviceScreen.Clipboard);
            return lines;
        }
    }
}
