/*
 * Mirrors the notification manager's list into an observable collection of NotificationViewModel,
 * newest first, and offers clear, save and share commands on it. Manager events, foreground or
 * background, are dispatched to the main thread before the collection changes, and an add is
 * skipped when an item with the same id is already present. Save asks a subscriber for a file name
 * through FileRequest and writes the manager's notifications to a .txt file; share writes a fixed
 * file and hands it to the file sender.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using IVAApp.Notifications;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Mirotix.Platform;

namespace IVAApp
{
    // Main notifications page view model - handles notifications list, clear, save, share
    [Preserve(AllMembers = true)]
    public class NotificationsViewModel
        : ViewModelBase
    {
        private NotificationManager m_notificationManager;
        private RelayCommand m_clearNotificationsCommand;
        private RelayCommand m_saveCommand;
        private RelayCommand m_shareCommand;

        /// <summary>
        /// A subscriber receives the title, directory and default name and answers through the
        /// request's callback; with no subscriber the save does nothing.
        /// </summary>
        public event EventHandler<FileRequest> FileRequest;

        public NotificationsViewModel(NotificationManager notificationManager)
        {
            m_notificationManager = notificationManager;

            Notifications = new ObservableCollection<NotificationViewModel>();
            // The three commands' CanExecute depends on Count, so every collection change
            // re-queries them; reading the properties here also creates the commands.
            Notifications.CollectionChanged += (object s, NotifyCollectionChangedEventArgs e) =>
            {
                this.ClearCommand.RaiseCanExecuteChanged();
                this.SaveCommand.RaiseCanExecuteChanged();
                this.ShareCommand.RaiseCanExecuteChanged();
            };
            // Foreground and background events share the same handlers, and the id check in
            // OnNotificationAdded keeps one item per notification.
            m_notificationManager.NotificationAdded += this.OnNotificationAdded;
            m_notificationManager.BackgroundNotificationAdded += this.OnNotificationAdded;
            m_notificationManager.NotificationRemoved += this.OnNotificationRemoved;
            m_notificationManager.BackgroundNotificationRemoved += this.OnNotificationRemoved;
            m_notificationManager.NotificationsCleared += this.OnNotificationsCleared;

            // Seeds the list with notifications that existed before construction; each is inserted
            // at index 0, so they appear in reverse of the manager's order.
            foreach (Notification n in m_notificationManager.Notifications)
            {
                OnNotificationAdded(this, new EventArgs<Notification>(n));
            }
        }

        public RelayCommand ClearCommand
        {
            get
            {
                return m_clearNotificationsCommand ?? (m_clearNotificationsCommand = new RelayCommand(() =>
                {
                    m_notificationManager.ClearNotifications();
                }, () =>
                {
                    // Enabled only with at least one item and a pane that is pinned or hidden.
                    // Example: three items with an unpinned pane showing gives false.
                    return this.Notifications.Count > 0 && (AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible);
                }));
            }
        }

        public RelayCommand SaveCommand
        {
            get
            {
                return m_saveCommand ?? (m_saveCommand = new RelayCommand(() =>
                {
                    // A refused storage permission ends the command with no message.
                    if (!AppResources.Permitter.RequestStoragePermission())
                    {
                        return;
                    }

                    // CreateDirectory does nothing when the directory already exists.
                    Directory.CreateDirectory(AppResources.ExternalTmpDirectory);

                    FireFileRequest(new FileRequest(
                        Strings.T("Notifications_SaveNotifications"),
                        AppResources.ExternalTmpDirectory, 
                        false,
                        (FileResponse fileResponse) => 
                        {
                            string path = Path.Combine(AppResources.ExternalTmpDirectory, fileResponse.FileName);
                            // The check ignores case, so "Log.TXT" stays as it is while "log"
                            // becomes "log.txt".
                            if (!path.ToLower().EndsWith(".txt"))
                            {
                                path += ".txt";
                            }

                            try
                            {
                                m_notificationManager.Save(path);
                            }
                            catch (Exception e)
                            {
                                // A failed save is reported as a notification instead of throwing
                                // out of the callback.
                                AppResources.NotificationManager.AddSystemExceptonNotification(e, false);
                            }
                        })
                        { DefaultFileName = "notifications" });

                }, () =>
                {
                    return this.Notifications.Count > 0 && (AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible);
                }));
            }
        }

        public RelayCommand ShareCommand
        {
            get
            {
                return m_shareCommand ?? (m_shareCommand = new RelayCommand(() =>
                {
                    if (!AppResources.Permitter.RequestStoragePermission())
                    {
                        return;
                    }

                    // The name is fixed, so the check below always appends ".txt" and every share
                    // writes the same file.
                    string path = Path.Combine(AppResources.ExternalTmpDirectory, "notifications");
                    if (!path.ToLower().EndsWith(".txt"))
                    {
                        path += ".txt";
                    }

                    try
                    {
                        m_notificationManager.Save(path);

                        // Sending happens only after a successful save; a failure in either step
                        // becomes a notification.
                        AppResources.FileSender.Send("text/plain", path, Strings.T("Notifications_ShareNotifications"));
                    }
                    catch (Exception e)
                    {
                        AppResources.NotificationManager.AddSystemExceptonNotification(e, false);
                    }
                }, () =>
                {
                    return this.Notifications.Count > 0 && (AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible);
                }));
            }
        }

        private void OnNotificationAdded(object sender, EventArgs<Notification> e)
        {
            // Need to dispatch to UI thread in order to update the observable collection UI
            AppResources.MainThreadDispatcher.Invoke(() => 
            {
                // Skips a notification whose id is already listed; inserting at index 0 keeps the
                // newest on top.
                if (this.Notifications.FirstOrDefault((NotificationViewModel item) => item.Id == e.Value.Id) == null)
                {
                    this.Notifications.Insert(0, new NotificationViewModel(e.Value));
                }
            });
        }

        private void OnNotificationRemoved(object sender, EventArgs<Notification> e)
        {
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                // A removal for an id that is not listed is ignored.
                NotificationViewModel item = this.Notifications.FirstOrDefault((NotificationViewModel x) => x.Id == e.Value.Id);
                if (item != null)
                {
                    Notifications.Remove(item);
                }
            });
        }

        private void OnNotificationsCleared(object sender, EventArgs e)
        {
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                Notifications.Clear();
            });

            // After clearing, whatever the manager still holds is added back, so notifications
            // that survive its clear stay visible.
            foreach (Notification n in m_notificationManager.Notifications)
            {
                OnNotificationAdded(this, new EventArgs<Notification>(n));
            }
        }

        public ObservableCollection<NotificationViewModel> Notifications { get; private set; }

        private void FireFileRequest(FileRequest request)
        {
            // Copied to a local so a handler unsubscribing between the check and the call cannot
            // cause a null call.
            EventHandler<FileRequest> handler = this.FileRequest;

            if (handler != null)
            {
                handler(this, request);
            }
        }
    }
}
