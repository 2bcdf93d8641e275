/*
 * Wraps one report item model for a list row, exposing its tags as TagViewModels, a translated
 * pass or fail result, edit and delete commands supplied by the owner, and an edit view model
 * built on demand. The model's Tags and IsPassing changes become a rebuilt tag list or a Result
 * change notification. Dispose detaches from the model and drops it, after which members that read
 * Model cannot be used.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Mirotix.Platform;
using Mirotix.Shared.Report.Version2;

namespace IVAApp
{
    // Single report item view model - note that each UI item will have a ReportItemViewModel
    [Preserve(AllMembers = true)]
    public class ReportItemViewModel
        : ViewModelBase, IDisposable
    {
        private List<TagViewModel> m_tags;

        private ReportItemEditViewModel m_editViewModel;
        private RelayCommand<ReportItemViewModel> m_editCommand;
        private RelayCommand<ReportItemViewModel> m_deleteCommand;

        private bool m_isEditing;

        public ReportItemViewModel(ReportItemModel model, FormatOptions formatOptions, ReportViewModel parentVM)
        {
            Model = model;
            FormatOptions = formatOptions;
            ParentViewModel = parentVM;

            Model.PropertyChanged += OnModelPropertyChanged;

            // Every tag is wrapped with Global scope; the same projection is repeated when the
            // model's Tags change.
            Tags = model.Tags.Select((string t) => { return new TagViewModel(t, TagScope.Global); }).ToList();
        }

        public ReportViewModel ParentViewModel { get; protected set; }

        public ReportItemModel Model { get; protected set; }

        public FormatOptions FormatOptions { get; set; }

        public List<TagViewModel> Tags 
        { 
            get
            {
                return m_tags;
            }  
            
            protected set
            {
                Set(() => this.Tags, ref m_tags, value);
            }
        }

        public string Result
        {
            get { return Strings.T(Model.IsPassing ? "Pass" : "Fail"); }
        }

        public ReportItemEditViewModel EditViewModel
        {
            get
            {
                return m_editViewModel;
            }
            
            protected set
            {
                Set(() => this.EditViewModel, ref m_editViewModel, value);
            }
        }

        public RelayCommand<ReportItemViewModel> EditCommand
        {
            get
            {
                // Not created here; the owning view assigns it.
                return m_editCommand;
            }

            set
            {
                Set(() => this.EditCommand, ref m_editCommand, value);
            }
        }

        public RelayCommand<ReportItemViewModel> DeleteCommand
        {
            get
            {
                return m_deleteCommand;
            }

            set
            {
                // Only a real change to a non-null command re-queries CanExecute, so a newly
                // assigned command reflects the current edit state at once.
                if (Set(() => this.DeleteCommand, ref m_deleteCommand, value))
                {
                    if (m_deleteCommand != null)
                    {
                        m_deleteCommand.RaiseCanExecuteChanged();
                    }
                }
            }
        }

        public bool IsEditing
        {
            get { return m_isEditing; }
            set 
            { 
                // The delete command is re-queried whenever edit mode flips, so its availability
                // can follow IsEditing.
                if (Set(() => this.IsEditing, ref m_isEditing, value))
                {
                    if (DeleteCommand != null)
                    {
                        DeleteCommand.RaiseCanExecuteChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Being async void, callers cannot await it; they learn of completion through the
        /// EditViewModel PropertyChanged raised by the assignment.
        /// </summary>
        public async void InitEditViewModel()
        {
            var editViewModel = await Task.Run(() =>
            {
                // The edit view model is built on a worker thread and assigned back on the
                // calling context, so its PropertyChanged is raised there.
                return new ReportItemEditViewModel(Model, FormatOptions);
            });
            EditViewModel = editViewModel;
        }

        public void Dispose()
        {
            // Unhooks before clearing Model so the model no longer holds this object through its
            // event.
            Model.PropertyChanged -= this.OnModelPropertyChanged;
            Model = null;
        }

        private void OnModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only Tags and IsPassing matter here; other property names are ignored.
            switch(e.PropertyName)
            {
                case "Tags":
                    {
                        // A new list is assigned rather than edited in place, so Set sees a
                        // different reference and raises Tags.
                        Tags = Model.Tags.Select((string t) => { return new TagViewModel(t, TagScope.Global); }).ToList();
                        break;
                    }

                case "IsPassing":
                    {
                        this.RaisePropertyChanged(() => Result);
                        break;
                    }
            }
        }
    }
}
