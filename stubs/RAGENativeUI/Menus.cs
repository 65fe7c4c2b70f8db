// Stand-in for the menu library's menus and timer bars, with only the members that the plugin calls.
// A menu is "drawn" by printing what it shows ([menu] lines) whenever that changes; its input comes
// from the host's keys: Up and Down select, Left and Right scroll, Enter activates, Back goes back.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Rage;
using Rage.Native;
using RAGENativeUI.Elements;

namespace RAGENativeUI
{
    public class MenuPool
    {
        private readonly List<UIMenu> menus = new List<UIMenu>();
        private string shown = "closed";

        public void Add(params UIMenu[] menusToAdd) => menus.AddRange(menusToAdd);

        /// <summary>Handles the visible menu's input, then prints it when what it shows changed.</summary>
        public void ProcessMenus()
        {
            menus.FirstOrDefault(menu => menu.Visible)?.ProcessInput();
            UIMenu visible = menus.FirstOrDefault(menu => menu.Visible);
            string now = visible == null ? "closed" : string.Join("\n", visible.Lines());
            if (now == shown)
                return;
            shown = now;
            foreach (string line in now.Split('\n'))
                Host.Print("menu", line);
        }
    }

    public class UIMenu
    {
        private readonly List<UIMenuItem> items = new List<UIMenuItem>();
        private readonly Dictionary<UIMenuItem, UIMenu> children = new Dictionary<UIMenuItem, UIMenu>();
        private UIMenu parent;
        private int selection;

        public UIMenu(string title, string subtitle)
        {
            Title = title;
            Subtitle = subtitle;
        }

        public string Title { get; set; }
        public string Subtitle { get; set; }
        public bool MouseControlsEnabled { get; set; } = true;
        public bool ControlDisablingEnabled { get; set; } = true;
        public bool Visible { get; set; }

        /// <summary>True while the player's last input came from a controller.</summary>
        public static bool IsUsingController => !NativeFunction.Natives.IsUsingKeyboardAndMouse<bool>(2);

        public void AddItems(IEnumerable<UIMenuItem> itemsToAdd) => items.AddRange(itemsToAdd);

        public void BindMenuToItem(UIMenu menuToBind, UIMenuItem itemToBindTo)
        {
            children[itemToBindTo] = menuToBind;
            menuToBind.parent = this;
        }

        internal void ProcessInput()
        {
            if (Game.IsKeyDown(Keys.Back))
            {
                Visible = false;
                if (parent != null)
                    parent.Visible = true;
                return;
            }
            if (items.Count == 0)
                return;
            UIMenuItem item = items[selection];
            if (Game.IsKeyDown(Keys.Up))
                selection = (selection + items.Count - 1) % items.Count;
            else if (Game.IsKeyDown(Keys.Down))
                selection = (selection + 1) % items.Count;
            else if (Game.IsKeyDown(Keys.Left))
                (item as UIMenuScrollerItem)?.Scroll(-1);
            else if (Game.IsKeyDown(Keys.Right))
                (item as UIMenuScrollerItem)?.Scroll(1);
            else if (Game.IsKeyDown(Keys.Enter))
            {
                if (item is UIMenuCheckboxItem checkbox)
                    checkbox.Checked = !checkbox.Checked;
                if (children.TryGetValue(item, out UIMenu child))
                {
                    Visible = false;
                    child.Visible = true;
                }
                item.OnActivated(this);
            }
        }

        internal IEnumerable<string> Lines()
        {
            yield return $"{Title}: {Subtitle}";
            for (int i = 0; i < items.Count; i++)
                yield return (i == selection ? "> " : "  ") + items[i].Shown;
            if (items.Count > 0)
                yield return items[selection].Description.Replace("\n", " ");
        }
    }
}

namespace RAGENativeUI.Elements
{
    public class BarTimerBar
    {
        public BarTimerBar(string label) => Label = label;
        public string Label { get; set; }
        public float Percentage { get; set; }
    }

    public class TimerBarPool
    {
        private readonly List<BarTimerBar> bars = new List<BarTimerBar>();
        private string shown;

        public void Add(BarTimerBar bar) => bars.Add(bar);

        /// <summary>Prints the bars, each with its label and whole percent, when that changes.</summary>
        public void Draw()
        {
            string now = string.Join("; ", bars.Select(bar => $"{bar.Label} {(int)(bar.Percentage * 100)}%"));
            if (now != shown)
                Host.Print("screen", now);
            shown = now;
        }
    }
}
