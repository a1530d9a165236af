/*
 * Attached properties for views: a per-view cursor choice and a VIN input filter. Setting
 * AttachBehavior on an Entry adds or removes a single Max17AlphaValidationBehavior, and while
 * attached it rewrites the entry's text to Filter's result on every change.
 */
namespace OS.OBDII.Behaviors
{
    public enum CursorIcon
    {
        Arrow,
        Hand,
        IBeam,
        Wait,
    }

    /// <summary>
    /// The mouse cursor over a view, where the platform has one.
    /// </summary>
    public static class CursorBehavior
    {
        /// <summary>
        /// Defaults to Arrow; the code here only stores the value on the view.
        /// </summary>
        public static readonly BindableProperty CursorProperty = BindableProperty.CreateAttached("Cursor", typeof(CursorIcon), typeof(CursorBehavior), CursorIcon.Arrow);

        public static CursorIcon GetCursor(BindableObject view) => (CursorIcon)view.GetValue(CursorProperty);

        public static void SetCursor(BindableObject view, CursorIcon value) => view.SetValue(CursorProperty, value);
    }

    /// <summary>
    /// Keeps an Entry to at most 17 letters and digits, upper case: a VIN.
    /// </summary>
    public class Max17AlphaValidationBehavior : Behavior<Entry>
    {
        public static readonly BindableProperty AttachBehaviorProperty = BindableProperty.CreateAttached("AttachBehavior", typeof(bool), typeof(Max17AlphaValidationBehavior), false, propertyChanged: OnAttachBehaviorChanged);

        public static bool GetAttachBehavior(BindableObject view) => (bool)view.GetValue(AttachBehaviorProperty);

        public static void SetAttachBehavior(BindableObject view, bool value) => view.SetValue(AttachBehaviorProperty, value);

        private static void OnAttachBehaviorChanged(BindableObject view, object oldValue, object newValue)
        {
            if (view is not Entry entry)
                return;
            // Looking for an existing instance means setting true twice still attaches only one
            // behavior.
            var existing = entry.Behaviors.FirstOrDefault(b => b is Max17AlphaValidationBehavior);
            if ((bool)newValue && existing == null)
                entry.Behaviors.Add(new Max17AlphaValidationBehavior());
            else if (!(bool)newValue && existing != null)
                entry.Behaviors.Remove(existing);
        }

        public static string Filter(string text)
        {
            // Keeps ASCII letters and digits only, upper-cased, so "ab-12 cd" becomes "AB12CD";
            // null is treated as empty. Of a longer result, the first 17 characters are kept.
            string kept = new string((text ?? string.Empty).Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
            return kept.Length > 17 ? kept[..17] : kept;
        }

        protected override void OnAttachedTo(Entry entry)
        {
            entry.TextChanged += OnTextChanged;
            base.OnAttachedTo(entry);
        }

        protected override void OnDetachingFrom(Entry entry)
        {
            entry.TextChanged -= OnTextChanged;
            base.OnDetachingFrom(entry);
        }

        private static void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            string filtered = Filter(e.NewTextValue);
            // Text is written only when filtering changed something. That write raises TextChanged
            // again, and the second pass finds nothing to change, so the recursion stops.
            if (filtered != (e.NewTextValue ?? string.Empty))
                ((Entry)sender).Text = filtered;
        }
    }
}
