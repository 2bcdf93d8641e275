/*
 * Keeps two tag lists for a report screen: Tags, an ordered list edited locally through selection,
 * reordering, renaming and removal, and Tagset, a mirror of the current user state's tagset.
 * Tagset is rebuilt whenever the configuration manager reports a new user state and is then kept
 * in step by that state's added, removed and cleared events. Tag view models made by
 * InitTagViewModel carry a remove command that edits the user state rather than either list.
 * Dispose should be called to drop the subscriptions to the configuration manager and the current
 * state.
 */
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
    [Preserve(AllMembers = true)]
    public class ReportTagsViewModel : ViewModelBase, ITagsViewModel, IDisposable
    {
        // Public Properties
        private TagViewModel m_selectedTag;
        private string m_newTagText;

        // Commands
        private RelayCommand m_editTagCommand;
        private RelayCommand m_removeTagCommand;
        private RelayCommand m_clearTagsCommand;
        private RelayCommand m_toggleTagsPaneCommand;
        private RelayCommand m_createTagCommand;
        private RelayCommand m_clearTagsetCommand;
        private RelayCommand<object> m_addTagCommand;

        // Private Properties
        private bool m_isTagsPaneShowing;
        /// <summary>
        /// Current user state, or null when none is loaded; every use checks for null first.
        /// </summary>
        private UserStateModel State { get; set; }

        ////
        /// Constructor: Populate TagList with the given Tags
        ///
        public ReportTagsViewModel(IEnumerable<string> tags)
        {
            // Each incoming tag gets Global scope and a remove command bound to the user state.
            Tags = new ObservableCollection<TagViewModel>(
                tags.Select(t => InitTagViewModel(t, TagScope.Global)));
            Tagset = new ObservableCollection<TagViewModel>();

            // Clears only the local Tags list; the user state's tagset is left as it is.
            ClearTagsCommand = new RelayCommand(() => Tags.Clear());
            ToggleTagsPaneCommand = new RelayCommand(() => IsTagsPaneShowing = !IsTagsPaneShowing);

            // Create new Tag in TagList
            CreateTagCommand = new RelayCommand(
                () =>
                {
                    // Trimming means input such as "  draft " is stored as "draft" in both the
                    // state tagset and Tags.
                    var text = NewTagText.Trim();
                    if (State != null)
                        State.AddTagsetTag(text);
                    Tags.Add(InitTagViewModel(text, TagScope.Global));
                    // Clearing the text goes through the NewTagText setter, which refreshes this
                    // command's can-execute so it turns off until new text is typed.
                    NewTagText = string.Empty;
                },
                () => !string.IsNullOrWhiteSpace(NewTagText));

            // Add a Tag to the Report's Notes
            AddTagCommand = new RelayCommand<object>(
                vm =>
                {
                    // The copy added to Tags keeps the tag text and scope but has no remove
                    // command, unlike those built by InitTagViewModel.
                    var tagVM = vm as TagViewModel;
                    Tags.Add(new TagViewModel(tagVM.Tag, tagVM.Scope));
                });

            ClearTagsetCommand = new RelayCommand(
                async () =>
                {
                    // Tagset is not touched here; it follows the state through the TagsetCleared
                    // handler.
                    var result = await AppResources.Popupper.Prompt("Tags_ConfirmRemoveAll_Title",
                        "Tags_ConfirmRemoveAll_Message", "Yes", "No");
                    if (result && State != null)
                        State.ClearTagset();
                },
                () => { return Tagset.Count > 0; });

            // Hooked before the first OnStateChanged call, so the initial fill of Tagset also
            // refreshes ClearTagsetCommand's Count > 0 check.
            Tagset.CollectionChanged += OnTagsetChanged;

            AppResources.ConfigurationManager.UserStateChanged += OnStateChanged;
            // Called once so Tagset is filled and the state events are hooked from the start;
            // State is still null here, so nothing is unhooked.
            OnStateChanged(this, EventArgs.Empty);

            SelectedTag = null;
        }

        /// <summary>
        /// Always false for this view model.
        /// </summary>
        public bool IsScopable { get { return false; } }

        public ObservableCollection<TagViewModel> Tagset { get; protected set; }
        public ObservableCollection<TagViewModel> Tags { get; protected set; }

        /// <summary>
        /// The attached remove command edits the user state's tagset only and does nothing when
        /// State is null.
        /// </summary>
        private TagViewModel InitTagViewModel(string tag, TagScope scope)
        {
            return new TagViewModel(tag, scope)
            {
                RemoveTagCommand = new RelayCommand<TagViewModel>(
                    tvm =>
                    {
                        if (State != null)
                            State.RemoveTagsetTag(tvm.Tag);
                    }),
            };
        }

        /// <summary>
        /// The old state's handlers are removed before switching so its events can no longer change
        /// Tagset; Tagset is then rebuilt from the new state, while Tags is left alone.
        /// </summary>
        private void OnStateChanged(object sender, EventArgs e)
        {
            if (State != null)
            {
                State.TagsetTagAdded -= OnTagsetTagAdded;
                State.TagsetTagRemoved -= OnTagsetTagRemoved;
                State.TagsetCleared -= OnTagsetCleared;
            }

            State = AppResources.ConfigurationManager.UserState;

            if (State != null)
            {
                State.TagsetTagAdded += OnTagsetTagAdded;
                State.TagsetTagRemoved += OnTagsetTagRemoved;
                State.TagsetCleared += OnTagsetCleared;
            }

            Tagset.Clear();
            if (State == null)
                return;
            foreach (var t in State.Tagset.Select(tag => InitTagViewModel(tag, TagScope.Global)))
                Tagset.Add(t);
        }

        private void OnTagsetTagAdded(object sender, TagEventArgs e)
        {
            Tagset.Add(InitTagViewModel(e.Tag, TagScope.Global));
        }

        private void OnTagsetTagRemoved(object sender, TagEventArgs e)
        {
            // Only the first matching entry is removed; any duplicates with the same text stay.
            var tag = Tagset.Where(t => (t.Tag == e.Tag)).FirstOrDefault();
            if (tag != null)
                Tagset.Remove(tag);
        }

        private void OnTagsetCleared(object sender, TagEventArgs e)
        {
            Tagset.Clear();
        }

        private void OnTagsetChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ClearTagsetCommand.RaiseCanExecuteChanged();
        }

        ////
        /// Tag Selection - Mostly to support Reordering
        ///
        public TagViewModel SelectedTag
        {
            get { return m_selectedTag; }
            // With a tag already selected, assigning another non-null tag moves the selected tag
            // instead of changing the selection, so the selection changes only when the current or
            // new value is null. Moving later: Tags [A,B,C,D], selected A (0), value C (2), so
            // toIndex becomes 1; removing A gives [B,C,D], inserting at 1 gives [B,A,C,D]. Moving
            // earlier: selected D (3), value B (1); removing D gives [A,B,C], inserting at 1 gives
            // [A,D,B,C]. Either way the moved tag lands just before the target.
            set
            {
                // Reorder Tag
                if ((SelectedTag != null) && (value != null))
                {
                    var selected = SelectedTag;
                    var fromIndex = Tags.IndexOf(SelectedTag);
                    var toIndex = Tags.IndexOf(value);

                    // When moving earlier than selected tag, compensate for removal
                    if (fromIndex < toIndex)
                        toIndex--;

                    Tags.RemoveAt(fromIndex);
                    Tags.Insert(toIndex, selected);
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
                // Set returns true only when the value actually changed, so CreateTagCommand is
                // re-checked only then.
                if (Set(() => NewTagText, ref m_newTagText, value))
                    CreateTagCommand.RaiseCanExecuteChanged();
            }
        }

        // Edit an Existing Tag
        public event EventHandler<NotificationMessageAction<string>> EditTagRequest;
        public RelayCommand EditTagCommand
        {
            get
            {
                // Created on first access and cached in the field.
                return m_editTagCommand ??
                    (m_editTagCommand = new RelayCommand(() =>
                    {
                        // Nothing happens unless a listener is attached and a tag is selected.
                        var handler = EditTagRequest;
                        if ((handler != null) && (SelectedTag != null))
                        {
                            string original = SelectedTag.Tag;
                            // The listener gets the original text and a callback that applies the
                            // new text.
                            handler(this,
                                new NotificationMessageAction<string>(
                                    original,
                                    tag =>
                                    {
                                        // Replace Tag
                                        foreach (var reportTag in (from t in Tags where t.Tag == original
                                                                 select Tags.IndexOf(t)).ToList())
                                        {
                                            // Indices are collected before the loop, and each
                                            // replacement keeps the list length, so later indices
                                            // stay valid; every entry equal to the original is
                                            // replaced in place with a fresh Global view model.
                                            Tags.RemoveAt(reportTag);
                                            Tags.Insert(reportTag, InitTagViewModel(tag, TagScope.Global));
                                        }

                                        // Do the actual renaming
                                        AppResources.ReportModel.RenameTag(original, tag);

                                        // Assigning null takes the plain Set branch and clears the
                                        // selection.
                                        SelectedTag = null;
                                    }));
                        }
                    }));
            }
        }

        ////
        /// Remove a Tag from the Report Notes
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
                            // Removes only from Tags; the user state is not changed.
                            Tags.RemoveAt(Tags.IndexOf(SelectedTag));
                            SelectedTag = null;
                        }
                    }));
            }
        }

        ////
        /// Remove All Tags from the Report Notes
        ///
        public RelayCommand ClearTagsCommand
        {
            get { return m_clearTagsCommand; }
            set { Set(() => ClearTagsCommand, ref m_clearTagsCommand, value); }
        }

        ////
        /// Toggle the Full-size Tag Editor Pane
        ///
        public RelayCommand ToggleTagsPaneCommand
        {
            get { return m_toggleTagsPaneCommand; }
            set { Set(() => ToggleTagsPaneCommand, ref m_toggleTagsPaneCommand, value); }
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
        /// Clear the Tagset
        ///
        public RelayCommand ClearTagsetCommand
        {
            get { return m_clearTagsetCommand; }
            set { Set(() => ClearTagsetCommand, ref m_clearTagsetCommand, value); }
        }

        ////
        /// Add a Tag
        ///
        public RelayCommand<object> AddTagCommand
        {
            get { return m_addTagCommand; }
            set { Set(() => AddTagCommand, ref m_addTagCommand, value); }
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
        /// <summary>
        /// State is set to null after unhooking so the same handlers are not removed twice; Tagset
        /// keeps its current items.
        /// </summary>
        public void Dispose()
        {
            AppResources.ConfigurationManager.UserStateChanged -= OnStateChanged;

            if (State != null)
            {
                State.TagsetTagAdded -= OnTagsetTagAdded;
                State.TagsetTagRemoved -= OnTagsetTagRemoved;
                State.TagsetCleared -= OnTagsetCleared;

                State = null;
            }
        }
        #endregion
    }
}
