// Gui framework stand-in: reads a built widget tree as text lines and presses its controls.
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Painting;

namespace Gui
{
    internal static class HostView
    {
        private static IEnumerable<Element> All(BuildOwner owner) =>
            owner == null ? [] : owner.Roots().SelectMany(r => r.Walk());

        /// <summary>The visible text of an element's subtree, joined by spaces.</summary>
        private static string TextOf(Element e) =>
            string.Join(" ", e.Walk().Select(x => OwnText(x.Widget)).Where(t => !string.IsNullOrWhiteSpace(t)));

        /// <summary>A control's text; one that shows icons and no words (at most a count) goes by their file names too, e.g. [scroll] 2.</summary>
        private static string ControlText(Element e)
        {
            var text = TextOf(e);
            if (text.Any(char.IsLetter)) return text;
            var icons = e.Walk().Select(x => x.Widget switch { Icon i => i.Path, Image i => i.Name, _ => null }).Where(p => p != null)
                .Select(p => $"[{System.IO.Path.GetFileNameWithoutExtension(p)}]");
            return string.Join(" ", icons.Append(text).Where(t => t.Length > 0));
        }

        private static string OwnText(Widget w) => w switch
        {
            Text t => t.Value,
            AnimatedText a => a.Text,
            _ => null,
        };

        /// <summary>A pressable control; a surface that only starts drags is not one when it holds controls of its own.</summary>
        private static bool IsControl(Element e) => e.Widget is GestureDetector { Clickable: true } g
            && (g.OnTap != null || g.OnTapUp != null || !e.Walk().Skip(1).Any(x => x.Widget is GestureDetector { Clickable: true }));

        public static void Describe(BuildOwner owner, List<string> lines)
        {
            if (owner?.Root == null) return;
            foreach (var root in owner.Roots()) Walk(root, lines);
        }

        private static void Walk(Element e, List<string> lines)
        {
            switch (e.Widget)
            {
                case GestureDetector when IsControl(e):
                    lines.Add("button: " + ControlText(e));
                    return;
                case TextField f:
                    lines.Add("field: " + f.Controller?.Text);
                    return;
                case Checkbox c:
                    lines.Add($"check [{(c.Value ? "x" : " ")}] {c.Label}");
                    return;
                case AnimatedOpacity { Opacity: <= 0 } or Opacity { Value: <= 0 }:
                    return;
                case Image i:
                    lines.Add($"image: {i.Domain}:{i.Name}");
                    return;
            }
            var own = OwnText(e.Widget);
            if (!string.IsNullOrWhiteSpace(own)) lines.Add("label: " + own);
            foreach (var c in e.Children) Walk(c, lines);
        }

        public static bool Click(BuildOwner owner, string text)
        {
            var target = All(owner).FirstOrDefault(e => Matches(e, text, exact: true)) ?? All(owner).FirstOrDefault(e => Matches(e, text, exact: false));
            if (target == null) return false;
            switch (target.Widget)
            {
                // The press lasts while the window's animations run (a hold control fills and commits meanwhile).
                case GestureDetector g: g.Click(() => { (owner.GetTickerProvider() as TickerProvider)?.RunWhileActive(TimeSpan.FromSeconds(2)); return !target.Defunct; }); break;
                case Checkbox c: c.OnChanged?.Invoke(!c.Value); break;
            }
            return true;
        }

        private static bool Matches(Element e, string text, bool exact)
        {
            string shown = e.Widget switch
            {
                GestureDetector when IsControl(e) => ControlText(e),
                Checkbox c => c.Label,
                _ => null,
            };
            if (shown == null) return false;
            return exact ? string.Equals(shown.Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase)
                         : shown.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public static bool FocusNext(BuildOwner owner)
        {
            var nodes = All(owner).Select(e => e.Widget).OfType<TextField>().Select(f => f.FocusNode).Where(n => n != null).ToList();
            if (nodes.Count == 0) return false;
            int at = Math.Max(0, nodes.FindIndex(n => n.HasFocus));
            owner.FocusManager.RequestFocus(nodes[(at + 1) % nodes.Count]);
            return true;
        }

        public static bool Type(BuildOwner owner, string text)
        {
            var fields = All(owner).Select(e => e.Widget).OfType<TextField>().ToList();
            var field = fields.FirstOrDefault(f => f.FocusNode?.HasFocus == true) ?? fields.FirstOrDefault();
            if (field?.Controller == null) return false;
            field.Controller.Text = text;
            field.OnChanged?.Invoke(text);
            return true;
        }
    }
}
