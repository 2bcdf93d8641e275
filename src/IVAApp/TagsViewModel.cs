using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Mirotix.Platform;

namespace IVAApp
{
    /// <summary>
    /// Tags of a mode's selected trace, gathered from each scope it belongs to (user state, mode,
    /// channel, trace and ports); a tag created here joins the user's tagset too.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class TagsViewModel : ViewModelBase, ITagsViewModel, IScopedTagsViewModel, IDisposable
    {
        // Public Properties
        private TagViewModel m_selectedTag;
        private string m_newTagText;
        private TagScope m_selectedScope;

        // Commands
        private RelayCommand m_editTagCommand;
        private RelayCommand m_removeTagCommand;
        private RelayCommand m_createTagCommand;

        // Private Properties
        private bool m_isTagsPaneShowing;
        private readonly ModeViewModel m_mode;
        private List<ObservableCollection<string>> m_scopeTags = new List<ObservableCollection<string>>();
        private UserStateModel State { get; set; }

        ////
        /// Constructor: Follow the tags of the given mode's selected trace
        ///
        public TagsViewModel(ModeViewModel mode)
        {
            m_mode = mode;
            Tags = new ObservableCollection<TagViewModel>();
            Scopes = new ObservableCollection<TagScope>();
            m_selectedScope = TagScope.Global;

            // Create a new Tag in the tagset and add it to the selected scope
            CreateTagCommand = new RelayCommand(
                () =>
                {
                    var text = NewTagText.Trim();
                    // Tags picks up the new tag through the scope's collection.
                    State.AddTagsetTag(text);
                    GetScopeTags(SelectedScope).Add(text);
                    NewTagText = string.Empty;
                },
                () => !string.IsNullOrWhiteSpace(NewTagText));

            State = m_mode.Model.UserState;

            UpdateScopes();
        }

        public bool IsScopable { get { return true; } }

        public ObservableCollection<TagViewModel> Tags { get; protected set; }

        ////
        /// Scopes the selected trace has, in order from broadest to narrowest
        ///
        public ObservableCollection<TagScope> Scopes { get; protected set; }

        ////
        /// Scope that created and added Tags go to
        ///
        public TagScope SelectedScope
        {
            get { return m_selectedScope; }
            set { Set(() => SelectedScope, ref m_selectedScope, value); }
        }

        /// <summary>
        /// The tag collection of a scope of the selected trace, or null where the trace has no
        /// such scope. Port 2 counts only for transmission, as when recording.
        /// </summary>
        private ObservableCollection<string> GetScopeTags(TagScope scope)
        {
            var channel = m_mode.SelectedChannel;
            var trace = (channel != null && channel.SelectedTrace != null) ? channel.SelectedTrace.Model : null;
            switch (scope)
            {
                case TagScope.Global:
                    return m_mode.Model.UserState.Tags;
                case TagScope.Mode:
                    return m_mode.Model.Tags;
                case TagScope.Channel:
                    return channel != null ? channel.Model.Tags : null;
                case TagScope.Trace:
                    return trace != null ? trace.Tags : null;
                case TagScope.Port1:
                    return (trace != null && trace.Port1 != null) ? trace.Port1.Tags : null;
                case TagScope.Port2:
                    return (trace != null && trace.Port2 != null && trace.Type == MeasurementType.Transmission) ? trace.Port2.Tags : null;
                default:
                    return null;
            }
        }

        #region IScopedTagsViewModel
        /// <summary>
        /// Rebuilds Tags from the scopes of the selected trace.
        /// </summary>
        public void UpdateTags()
        {
            Tags.Clear();
            foreach (var scope in Scopes)
            {
                foreach (var tag in GetScopeTags(scope))
                    Tags.Add(new TagViewModel(tag, scope));
            }
            // The selected view model is gone after a rebuild.
            m_selectedTag = null;
            RaisePropertyChanged(() => SelectedTag);
        }

        /// <summary>
        /// Works out the scopes of the selected trace, follows their tag collections and rebuilds
        /// Tags.
        /// </summary>
        public void UpdateScopes()
        {
            foreach (var tags in m_scopeTags)
                tags.CollectionChanged -= OnScopeTagsChanged;

            Scopes.Clear();
            m_scopeTags.Clear();
            foreach (TagScope scope in Enum.GetValues(typeof(TagScope)))
            {
                var tags = GetScopeTags(scope);
                if (tags != null)
                {
                    Scopes.Add(scope);
                    // The same port may serve both ends; it is followed once.
                    if (!m_scopeTags.Contains(tags))
                    {
                        m_scopeTags.Add(tags);
                        tags.CollectionChanged += OnScopeTagsChanged;
                    }
                }
            }

            if (!Scopes.Contains(SelectedScope))
                SelectedScope = TagScope.Global;

            UpdateTags();
        }
        #endregion

        private void OnScopeTagsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateTags();
        }

        ////
        /// Tag Selection - Mostly to support Reordering within a scope
        ///
        public TagViewModel SelectedTag
        {
            get { return m_selectedTag; }
            set
            {
                // Reorder Tag: only within the scope it belongs to
                if ((SelectedTag != null) && (value != null) && (SelectedTag.Scope == value.Scope))
                {
                    var tags = GetScopeTags(value.Scope);
                    var fromIndex = tags.IndexOf(SelectedTag.Tag);
                    var toIndex = tags.IndexOf(value.Tag);

                    // When moving earlier than selected tag, compensate for removal
                    if (fromIndex < toIndex)
                        toIndex--;

                    // Tags is rebuilt from the moved collection, which drops the selection.
                    tags.Move(fromIndex, toIndex);
                }
                else
                {
                    Set(() => SelectedTag, ref m_selectedTag, value);
                }
            }
        }

        ////
        /// Add New Tags
        ///
        public string NewTagText
        {
            get { return m_newTagText; }
            set
            {
                if (Set(() => NewTagText, ref m_newTagText, value))
                    CreateTagCommand.RaiseCanExecuteChanged();
            }
        }

        // Edit an Existing Tag: the answer holds the new name and whether the report's items
        // follow the rename.
        public event EventHandler<NotificationMessageAction<Tuple<string, bool>>> EditTagRequest;
        public RelayCommand EditTagCommand
        {
            get
            {
                return m_editTagCommand ??
                    (m_editTagCommand = new RelayCommand(() =>
                    {
                        var handler = EditTagRequest;
                        if ((handler != null) && (SelectedTag != null))
                        {
                            string original = SelectedTag.Tag;
                            handler(this,
                                new NotificationMessageAction<Tuple<string, bool>>(
                                    original,
                                    result =>
                                    {
                                        // Renames the tag in the tagset and in every scope.
                                        State.RenameTagsetTag(original, result.Item1);

                                        if (result.Item2)
                                            AppResources.ReportModel.RenameTag(original, result.Item1);

                                        SelectedTag = null;
                                    }));
                        }
                    }));
            }
        }

        ////
        /// Remove the selected Tag from its scope
        ///
        public RelayCommand RemoveTagCommand
        {
            get
            {
                return m_removeTagCommand ??
                    (m_removeTagCommand = new RelayCommand(() =>
                    {
                        if (SelectedTag != null)
                        {
                            var tags = GetScopeTags(SelectedTag.Scope);
                            var tag = SelectedTag.Tag;
                            SelectedTag = null;
                            if (tags != null)
                                tags.Remove(tag);
                        }
                    }));
            }
        }

        ////
        /// Create a Tag
        ///
        public RelayCommand CreateTagCommand
        {
            get { return m_createTagCommand; }
            set { Set(() => CreateTagCommand, ref m_createTagCommand, value); }
        }

        ////
        /// Show the Tag Editor
        ///
        public bool IsTagsPaneShowing
        {
            get { return m_isTagsPaneShowing; }
            set { Set(() => IsTagsPaneShowing, ref m_isTagsPaneShowing, value); }
        }

        #region IDisposable
        public void Dispose()
        {
            foreach (var tags in m_scopeTags)
                tags.CollectionChanged -= OnScopeTagsChanged;
            m_scopeTags.Clear();

            State = null;
        }
        #endregion
    }
}
