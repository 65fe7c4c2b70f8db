// Stand-in for the menu library's items, with only the members that the plugin calls. Each item
// knows the text that the menu prints for it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace RAGENativeUI.Elements
{
    public delegate void ItemActivatedEvent(UIMenu sender, UIMenuItem selectedItem);
    public delegate void ItemScrollerEvent(UIMenuScrollerItem sender, int oldIndex, int newIndex);

    public class UIMenuItem
    {
        public enum BadgeStyle
        {
            None,
            Alert
        }

        public UIMenuItem(string text, string description)
        {
            Text = text;
            Description = description;
        }

        public event ItemActivatedEvent Activated;
        public string Text { get; set; }
        public string Description { get; set; }
        public string RightLabel { get; set; } = "";
        public BadgeStyle RightBadge { get; set; }
        public Color HighlightedForeColor { get; set; }
        public Color BackColor { get; set; }
        public Color HighlightedBackColor { get; set; }

        internal virtual string Shown => Text + (RightLabel.Length > 0 ? " " + RightLabel : "") + (RightBadge != BadgeStyle.None ? $" ({RightBadge})" : "");

        internal void OnActivated(UIMenu menu) => Activated?.Invoke(menu, this);
    }

    public class UIMenuCheckboxItem : UIMenuItem
    {
        public UIMenuCheckboxItem(string text, bool check, string description) : base(text, description) => Checked = check;

        public bool Checked { get; set; }

        internal override string Shown => $"{Text} [{(Checked ? "x" : " ")}]";
    }

    /// <summary>
    /// An item with a value chosen by scrolling left and right; IndexChanged is raised on every
    /// change of its index, whether the player or code made it.
    /// </summary>
    public abstract class UIMenuScrollerItem : UIMenuItem
    {
        protected UIMenuScrollerItem(string text, string description) : base(text, description) { }

        public event ItemScrollerEvent IndexChanged;
        internal abstract int Index { get; }
        protected abstract string ValueText { get; }
        internal override string Shown => $"{Text} < {ValueText} >";

        internal abstract void Scroll(int steps);

        protected void Change(Action change)
        {
            int oldIndex = Index;
            change();
            if (Index != oldIndex)
                IndexChanged?.Invoke(this, oldIndex, Index);
        }
    }

    /// <summary>A number from Minimum to Maximum in steps of Step, for int or double.</summary>
    public class UIMenuNumericScrollerItem<T> : UIMenuScrollerItem where T : struct
    {
        private readonly double minimum;
        private readonly double maximum;
        private readonly double step;
        private double value;

        public UIMenuNumericScrollerItem(string text, string description, T minimum, T maximum, T step) : base(text, description)
        {
            this.minimum = value = Convert.ToDouble(minimum);
            this.maximum = Convert.ToDouble(maximum);
            this.step = Convert.ToDouble(step);
        }

        public T Minimum => To(minimum);
        public T Maximum => To(maximum);

        public T Value
        {
            get => To(value);
            set => Change(() => this.value = Math.Max(minimum, Math.Min(maximum, Convert.ToDouble(value))));
        }

        internal override int Index => (int)Math.Round((value - minimum) / step);
        protected override string ValueText => Convert.ToString(Value, CultureInfo.InvariantCulture);

        internal override void Scroll(int steps) => Value = To(Math.Round(value + steps * step, 10));

        private static T To(double number) => (T)Convert.ChangeType(number, typeof(T));
    }

    public class UIMenuListScrollerItem<T> : UIMenuScrollerItem
    {
        private readonly List<T> items;
        private int index;

        public UIMenuListScrollerItem(string text, string description, IEnumerable<T> items) : base(text, description) => this.items = items.ToList();

        /// <summary>Setting an item that is not in the list leaves the selection as it is.</summary>
        public T SelectedItem
        {
            get => items[index];
            set => Change(() => index = items.Contains(value) ? items.IndexOf(value) : index);
        }

        internal override int Index => index;
        protected override string ValueText => SelectedItem.ToString();

        internal override void Scroll(int steps) => Change(() => index = (index + steps + items.Count) % items.Count);
    }
}
