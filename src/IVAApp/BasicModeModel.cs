/*
 * Holds a basic mode's name, trigger setting, tags and groups, together with the shared app and
 * user state objects passed in at construction. Its properties are plain auto-properties, so none
 * of them raises change notifications.
 */
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using System.Collections.ObjectModel;
using Mirotix.Shared.Report.Version2;

namespace IVAApp
{
    public class BasicModeModel:ObservableObject,IChannelParent
    {
        public BasicModeModel(AppStateModel appState, UserStateModel userState, string name)
        {
            this.Name       = name;
            this.AppState   = appState;
            this.UserState  = userState;
            // Both collections start empty. Only this class can replace them, so callers change
            // their contents rather than assigning new instances.
            this.Tags       = new ObservableCollection<string>();
            this.Groups     = new List<string>();
        }

        public string Name
        {
            get;
            set;
        }

        public Trigger Trigger
        {
            get;
            set;
        }

        /// <summary>
        /// Derived from Trigger on each read: only AllContinuous and SelectedContinuous count as
        /// continuous.
        /// </summary>
        public bool IsContinuous
        {
            get
            {
                return this.Trigger == Trigger.AllContinuous || this.Trigger == Trigger.SelectedContinuous;
            }
        }

        /// <summary>
        /// Hard-wired to false; this model never reports running.
        /// </summary>
        public bool Running
        {
            get { return false; }
        }

        public AppStateModel AppState
        {
            get; private set;
        }

        public UserStateModel UserState
        {
            get; private set;
        }

        public ObservableCollection<string> Tags
        {
            get;private set;
        }

        public List<string> Groups
        {
            get; private set;
        }
    }
}
