/*
 * Keeps Items, one view model per report item, in step with the report model's item collection and
 * offers the report page's commands. The model's ItemModelsChanged hands over a collection; its
 * CollectionChanged events are then replayed into Items on the main thread, with Add, Remove and
 * Move applied in place and anything else rebuilding the whole list. At most one item is edited at
 * a time. EditCommand hooks the item's PropertyChanged, the edit view model's CloseRequest is
 * hooked when that view model appears, and StopEditing undoes both and disposes it. Save, open,
 * merge and PDF output go out through the FileRequest event with a callback, and FormatOptions is
 * rebuilt from the app state's units and pushed to every item.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Mirotix.Platform;
using Mirotix.Shared.Report.Version2;

namespace IVAApp
{
    /// <summary>
    /// View model of the report page, over the app's <see cref="ReportModel"/>.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class ReportViewModel : ViewModelBase
    {
        /// <summary>
        /// The collection currently observed, kept so its CollectionChanged handler can be detached
        /// when the model hands over another one.
        /// </summary>
        private ObservableCollection<ReportItemModel> m_itemModels;
        private FormatOptions m_formatOptions;
        private ReportItemViewModel m_editingItem;

        private RelayCommand<ReportItemViewModel> m_editCommand;
        private RelayCommand<ReportItemViewModel> m_deleteCommand;
        private RelayCommand<ReorderArgs> m_reorderCommand;
        private RelayCommand m_saveCommand;
        private RelayCommand m_openCommand;
        private RelayCommand m_mergeCommand;
        private RelayCommand m_clearCommand;
        private RelayCommand m_generateReportCommand;

        /// <summary>
        /// Each request carries a title, the reports directory, a flag and a callback that takes
        /// the chosen FileResponse; with no subscriber, FireFileRequest drops the request and
        /// nothing is saved, opened or written.
        /// </summary>
        public event EventHandler<FileRequest> FileRequest;

        public ReportViewModel(ReportModel model)
        {
            Model = model;
            Items = new ObservableCollection<ReportItemViewModel>();

            // Report items show values in the units the app is set to.
            AppResources.ConfigurationManager.AppState.PropertyChanged += OnAppStatePropertyChanged;
            // Must run before the items are built, because CreateItem passes FormatOptions to each
            // new item and it is still null until this call.
            UpdateFormatOptions();

            Model.ItemModelsChanged += OnItemModelsChanged;
            // Called by hand with the current collection, so this view model subscribes to it and
            // fills Items through a Reset rebuild.
            OnItemModelsChanged(Model, null, Model.ItemModels);
        }

        /// <summary>
        /// Gets the report model.
        /// </summary>
        public ReportModel Model { get; private set; }

        /// <summary>
        /// One view model per report item, in report order.
        /// </summary>
        public ObservableCollection<ReportItemViewModel> Items { get; private set; }

        public FormatOptions FormatOptions
        {
            get { return m_formatOptions; }
            private set { Set(() => FormatOptions, ref m_formatOptions, value); }
        }

        /// <summary>
        /// The item whose edit view model is open, if any.
        /// </summary>
        public ReportItemViewModel EditingItem
        {
            get { return m_editingItem; }
            private set { Set(() => EditingItem, ref m_editingItem, value); }
        }

        #region Commands

        /// <summary>
        /// Opens an item for editing; its edit view model is built in the background.
        /// </summary>
        public RelayCommand<ReportItemViewModel> EditCommand
        {
            get
            {
                // Created once on first use; CreateItem gives this same instance to every item.
                return m_editCommand ?? (m_editCommand = new RelayCommand<ReportItemViewModel>(item =>
                {
                    // Only one item is edited at a time, so the previous editor is closed and its
                    // edit view model disposed before the new one opens.
                    if (EditingItem != null)
                    {
                        StopEditing(EditingItem);
                    }
                    // Subscribed before InitEditViewModel, so the EditViewModel change raised when
                    // it is built is seen and its CloseRequest gets hooked.
                    item.PropertyChanged += OnEditingItemPropertyChanged;
                    item.IsEditing = true;
                    EditingItem = item;
                    item.InitEditViewModel();
                }, item => item != null));
            }
        }

        /// <summary>
        /// Removes an item from the report; an item being edited can't be removed.
        /// </summary>
        public RelayCommand<ReportItemViewModel> DeleteCommand
        {
            get
            {
                return m_deleteCommand ?? (m_deleteCommand = new RelayCommand<ReportItemViewModel>(item =>
                {
                    // The bundle is changed and written first. Removing the item model afterwards
                    // makes Items drop and dispose the matching view model through the Remove
                    // case.
                    Model.Bundle.Report.Items.Remove(item.Model.Item);
                    Model.Bundle.Serialize();
                    // Items follows through the collection change.
                    Model.ItemModels.Remove(item.Model);
                }, item => item != null && !item.IsEditing));
            }
        }

        /// <summary>
        /// Moves an item to a new place in the report.
        /// </summary>
        public RelayCommand<ReorderArgs> ReorderCommand
        {
            get
            {
                return m_reorderCommand ?? (m_reorderCommand = new RelayCommand<ReorderArgs>(args =>
                {
                    if (args.OldIndex == args.NewIndex)
                    {
                        return;
                    }
                    // The bundle order is changed and saved by the model; the item models follow
                    // here, and Items through the collection change.
                    Model.MoveItem(Model.ItemModels[args.OldIndex].Item.ID, args.NewIndex);
                    // The ID is read before this Move, because afterwards the index points at
                    // another item. With OldIndex 0 and NewIndex 2, the first item's ID goes to
                    // MoveItem, then the model list and Items move it to the third place.
                    Model.ItemModels.Move(args.OldIndex, args.NewIndex);
                }));
            }
        }

        /// <summary>
        /// Saves the report as a zip in the reports directory.
        /// </summary>
        public RelayCommand SaveCommand
        {
            get
            {
                return m_saveCommand ?? (m_saveCommand = new RelayCommand(() =>
                {
                    // When permission is refused the command ends quietly, with no request and no
                    // notification.
                    if (!AppResources.Permitter.RequestStoragePermission())
                    {
                        return;
                    }

                    // Makes sure the directory the request points at exists; it does nothing if it
                    // is already there.
                    Directory.CreateDirectory(AppResources.ReportsDirectory);

                    FireFileRequest(new FileRequest(
                        Strings.T("Save"),
                        AppResources.ReportsDirectory,
                        false,
                        (FileResponse fileResponse) =>
                        {
                            string path = Path.Combine(AppResources.ReportsDirectory, fileResponse.FileName);
                            // A name typed without the extension gets it appended. The path is
                            // lowercased only for the comparison, so the name keeps its original
                            // case.
                            if (!path.ToLower().EndsWith(AppResources.ReportFileExtension))
                            {
                                path += AppResources.ReportFileExtension;
                            }

                            try
                            {
                                Model.Save(path);
                            }
                            catch (Exception e)
                            {
                                // A failed save becomes a notification instead of an exception
                                // thrown out of the callback.
                                AppResources.NotificationManager.AddSystemExceptonNotification(e, false);
                            }
                        })
                    {
                        DefaultFileName = Model.GenerateDefaultFileName(),
                        FileExtension = AppResources.ReportFileExtension,
                        FileType = Strings.T("Reports")
                    });
                }, () => Items.Count > 0));
            }
        }

        /// <summary>
        /// Opens a saved report in place of the current one.
        /// </summary>
        public RelayCommand OpenCommand
        {
            get
            {
                // Open and Merge share RequestReportFile, and only the merge flag differs. Neither
                // has a CanExecute condition, so both work on an empty report.
                return m_openCommand ?? (m_openCommand = new RelayCommand(() => RequestReportFile(Strings.T("Open"), false)));
            }
        }

        /// <summary>
        /// Adds the items of a saved report to the current one.
        /// </summary>
        public RelayCommand MergeCommand
        {
            get
            {
                return m_mergeCommand ?? (m_mergeCommand = new RelayCommand(() => RequestReportFile(Strings.T("Merge"), true)));
            }
        }

        /// <summary>
        /// Empties the report.
        /// </summary>
        public RelayCommand ClearCommand
        {
            get
            {
                return m_clearCommand ?? (m_clearCommand = new RelayCommand(() =>
                {
                    if (EditingItem != null)
                    {
                        StopEditing(EditingItem);
                    }
                    // Editing stops first so the open edit view model is disposed. Items then
                    // follows whatever change the model reports through the handlers.
                    Model.Clear();
                }, () => Items.Count > 0));
            }
        }

        /// <summary>
        /// Writes the site test report of the report as a PDF.
        /// </summary>
        public RelayCommand GenerateReportCommand
        {
            get
            {
                return m_generateReportCommand ?? (m_generateReportCommand = new RelayCommand(() =>
                {
                    if (!AppResources.Permitter.RequestStoragePermission())
                    {
                        return;
                    }

                    Directory.CreateDirectory(AppResources.ReportsDirectory);

                    FireFileRequest(new FileRequest(
                        Strings.T("Report"),
                        AppResources.ReportsDirectory,
                        false,
                        (FileResponse fileResponse) =>
                        {
                            string path = Path.Combine(AppResources.ReportsDirectory, fileResponse.FileName);
                            // As with saving, a missing extension is appended, but here it is
                            // always ".pdf".
                            if (!path.ToLower().EndsWith(".pdf"))
                            {
                                path += ".pdf";
                            }

                            try
                            {
                                Model.GenerateSiteTestReport(path);
                            }
                            catch (Exception e)
                            {
                                AppResources.NotificationManager.AddSystemExceptonNotification(e, false);
                            }
                        })
                    {
                        DefaultFileName = Model.GenerateDefaultFileName(),
                        FileExtension = ".pdf",
                        FileType = "PDF"
                    });
                }, () => Items.Count > 0));
            }
        }

        #endregion

        private void RequestReportFile(string title, bool merge)
        {
            if (!AppResources.Permitter.RequestStoragePermission())
            {
                return;
            }

            Directory.CreateDirectory(AppResources.ReportsDirectory);

            FireFileRequest(new FileRequest(
                title,
                AppResources.ReportsDirectory,
                true,
                async (FileResponse fileResponse) =>
                {
                    // Importing can replace the items, so the open editor is closed and disposed
                    // before the model changes.
                    if (EditingItem != null)
                    {
                        StopEditing(EditingItem);
                    }
                    // The model reports failures as notifications.
                    await Model.ImportAsync(Path.Combine(AppResources.ReportsDirectory, fileResponse.FileName), merge);
                })
            {
                FileExtension = AppResources.ReportFileExtension,
                FileType = Strings.T("Reports")
            });
        }

        private void StopEditing(ReportItemViewModel item)
        {
            // Unhooked first, so an EditViewModel arriving after this point no longer gets a
            // CloseRequest handler on a closed item.
            item.PropertyChanged -= OnEditingItemPropertyChanged;
            if (item.EditViewModel != null)
            {
                item.EditViewModel.CloseRequest -= OnEditCloseRequest;
                item.EditViewModel.Dispose();
            }
            item.IsEditing = false;
            // EditingItem is cleared only when it is this item, so stopping some other item never
            // drops the current editor.
            if (EditingItem == item)
            {
                EditingItem = null;
            }
        }

        private void OnEditingItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The edit view model arrives from a worker thread; saving or discarding in it ends the
            // editing.
            var item = (ReportItemViewModel)sender;
            // The property name is matched as a string and must equal the name ReportItemViewModel
            // raises. A null EditViewModel has nothing to hook.
            if (e.PropertyName == "EditViewModel" && item.EditViewModel != null)
            {
                item.EditViewModel.CloseRequest += OnEditCloseRequest;
            }
        }

        private void OnEditCloseRequest(object sender, EventArgs e)
        {
            // The sender is the edit view model, so its owning item is found by reference. If that
            // item is no longer in Items, the request is ignored.
            var item = Items.FirstOrDefault(i => i.EditViewModel == sender);
            if (item != null)
            {
                StopEditing(item);
            }
        }

        private void OnItemModelsChanged(ReportModel sender, ObservableCollection<ReportItemModel> oldItems, ObservableCollection<ReportItemModel> newItems)
        {
            // The model may hand over the same collection again (after renaming a tag), so the
            // items are always rebuilt from it.
            if (m_itemModels != null)
            {
                m_itemModels.CollectionChanged -= OnItemModelsCollectionChanged;
            }
            // The new collection replaces the old one even when it is the same instance, so the
            // handler is detached and attached once and not added twice.
            m_itemModels = newItems;
            m_itemModels.CollectionChanged += OnItemModelsCollectionChanged;

            OnItemModelsCollectionChanged(m_itemModels, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void OnItemModelsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Changes to the item models may arrive off the main thread, so Items is changed only
            // through the dispatcher.
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        {
                            // Inserts keep Items aligned by index with the model. For example, two
                            // models added at index 3 become view models at 3 and 4.
                            var index = e.NewStartingIndex;
                            foreach (ReportItemModel item in e.NewItems)
                                Items.Insert(index++, CreateItem(item));
                            break;
                        }
                    case NotifyCollectionChangedAction.Remove:
                        {
                            foreach (ReportItemModel item in e.OldItems)
                            {
                                // Matched by model reference and not by OldStartingIndex.
                                // RemoveItem also ends editing and disposes the view model.
                                var vm = Items.FirstOrDefault(i => i.Model == item);
                                if (vm != null)
                                {
                                    RemoveItem(vm);
                                }
                            }
                            break;
                        }
                    case NotifyCollectionChangedAction.Move:
                        {
                            // This uses the model's indexes directly, which works only while Items
                            // has the model's order, as the Add and Reset paths keep it.
                            Items.Move(e.OldStartingIndex, e.NewStartingIndex);
                            break;
                        }
                    default:
                        {
                            // Reset and Replace: rebuild from the model
                            foreach (var vm in Items.ToList())
                                RemoveItem(vm);
                            // Rebuilt from m_itemModels and not from e, because a Reset carries no
                            // items.
                            foreach (var item in m_itemModels)
                                Items.Add(CreateItem(item));
                            break;
                        }
                }

                // Save, Clear and GenerateReport are enabled only while Items is non-empty, so
                // their CanExecute is re-queried after every change.
                SaveCommand.RaiseCanExecuteChanged();
                ClearCommand.RaiseCanExecuteChanged();
                GenerateReportCommand.RaiseCanExecuteChanged();
            });
        }

        private ReportItemViewModel CreateItem(ReportItemModel model)
        {
            // Each item gets the current FormatOptions, this view model and the shared Edit and
            // Delete commands, so its buttons act on the report's editing state.
            return new ReportItemViewModel(model, FormatOptions, this)
            {
                EditCommand = EditCommand,
                DeleteCommand = DeleteCommand,
            };
        }

        private void RemoveItem(ReportItemViewModel item)
        {
            // Editing is stopped before Dispose, so the edit view model is disposed and the
            // handlers are detached while the item still exists.
            if (item.IsEditing)
            {
                StopEditing(item);
            }
            Items.Remove(item);
            // Removed from Items first so the list never holds a disposed item.
            item.Dispose();
        }

        private void OnAppStatePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // An empty or null property name means every property may have changed, so the options
            // are rebuilt in that case too.
            if (string.IsNullOrEmpty(e.PropertyName)
                || e.PropertyName == AppStateModel.DistanceUnitPropertyName
                || e.PropertyName == AppStateModel.FrequencyUnitPropertyName
                || e.PropertyName == AppStateModel.PIMUnitPropertyName)
            {
                UpdateFormatOptions();
            }
        }

        private void UpdateFormatOptions()
        {
            var appState = AppResources.ConfigurationManager.AppState;
            // Culture, time zone and decimal places are those the site test report uses.
            FormatOptions = new FormatOptions()
            {
                DistanceUnit = appState.DistanceUnit,
                FrequencyUnit = appState.FrequencyUnit,
                PIMUnit = appState.PIMUnit,
                Culture = System.Globalization.CultureInfo.CurrentUICulture,
                TimeZone = TimeZoneInfo.Local.Id,
                DecimalPlaces = 2,
            };

            // A new FormatOptions instance replaces the old one and is not changed in place, so it
            // must be handed to every existing item and to any open edit view model.
            foreach (var item in Items)
            {
                item.FormatOptions = FormatOptions;
                if (item.EditViewModel != null)
                {
                    item.EditViewModel.FormatOptions = FormatOptions;
                }
            }
        }

        private void FireFileRequest(FileRequest request)
        {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call can't cause a null invocation.
            EventHandler<FileRequest> handler = this.FileRequest;

            if (handler != null)
            {
                handler(this, request);
            }
        }
    }
}
