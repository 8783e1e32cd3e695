/*
 * Bindable data objects for the launcher's lists. Observable supplies change notification: Set
 * compares with object.Equals, assigns and raises PropertyChanged named after the calling
 * property. EventRowVm is a plain row with no notification, and VideoVm notifies only for Thumb so
 * a late-loaded image can replace it. BatVm adds selection, editing and delete-confirmation flags,
 * passing user selection changes to its SelectionChanged callback, while SetSelectedSilently
 * updates bindings without it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace Perfect_World_Launcher.UI
{
    /// <summary>Base for bindable view-models (INotifyPropertyChanged).</summary>
    public abstract class Observable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns true only when the value changed, so callers can tie side effects to a real
        /// change; CallerMemberName fills name with the calling property.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (object.Equals(field, value)) return false;
            field = value;
            Raise(name);
            return true;
        }

        protected void Raise(string name)
        {
            // Copies the delegate first so a handler removed between the null check and the call
            // cannot cause a null reference.
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>UI timetable line: a time, the event name (with a chip) and an emblem.</summary>
    public sealed class EventRowVm
    {
        public string Time { get; set; }
        public string Name { get; set; }
        public ImageSource Icon { get; set; }
        public string Kind { get; set; }
        public string Chip { get; set; }
        public bool IsNext { get; set; }      // highlight the next upcoming event

        /// <summary>Past events ("done") are dimmed.</summary>
        public double RowOpacity { get { return Kind == "done" ? 0.45 : 1.0; } }
    }

    public sealed class VideoVm : Observable
    {
        /// <summary>
        /// Plain auto-properties: changes made after binding are not announced, unlike Thumb.
        /// </summary>
        public string Title { get; set; }
        public string Meta { get; set; }
        public string Platform { get; set; }
        public string Url { get; set; }
        private ImageSource _thumb;
        public ImageSource Thumb { get { return _thumb; } set { Set(ref _thumb, value); } }
    }

    public sealed class BatVm : Observable
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public string Role { get; set; }
        public string Emblem { get; set; }
        public bool IsAddCard { get; set; }
        /// <summary>
        /// Recomputed on each read through Assets.Emblem, which caches the bitmap; changing Emblem
        /// raises no notification for this property.
        /// </summary>
        public ImageSource EmblemImage { get { return Assets.Emblem(Emblem); } }
        public string Meta
        {
            get
            {
                // With Login empty and Role "Mage" the text is "без логіна · Mage".
                string l = string.IsNullOrEmpty(Login) ? "без логіна" : Login;
                string r = string.IsNullOrEmpty(Role) ? "без персонажа" : Role;
                return l + " · " + r;
            }
        }

        /// <summary>Selection fires SelectionChanged (the window sets this after wiring).</summary>
        public System.Action<BatVm> SelectionChanged { get; set; }
        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            // The callback runs only when the value actually changes and a handler is attached;
            // assigning the same value again does nothing.
            set { if (Set(ref _isSelected, value) && SelectionChanged != null) SelectionChanged(this); }
        }
        /// <summary>Updates the selection without raising SelectionChanged (used during refresh).</summary>
        public void SetSelectedSilently(bool value)
        {
            // Same no-op rule as Set, but only the IsSelected notification is raised, so bindings
            // update without invoking SelectionChanged.
            if (_isSelected == value) return;
            _isSelected = value;
            Raise("IsSelected");
        }
        private bool _isEditing;
        public bool IsEditing { get { return _isEditing; } set { Set(ref _isEditing, value); } }
        private bool _confirmDelete;
        public bool ConfirmDelete { get { return _confirmDelete; } set { Set(ref _confirmDelete, value); } }
    }
}
