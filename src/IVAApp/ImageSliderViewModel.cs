/*
 * Drives a step-through slider over a fixed list of resource IDs. Index picks the current entry,
 * and changing it refreshes ResourceId, the Next/Done caption and the skip flag. One DotViewModel
 * per entry watches the parent's PropertyChanged to highlight itself. NextCommand advances until
 * the last entry and then acts like SkipCommand, which only raises CloseRequest for the hosting
 * view to act on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight.Command;


namespace IVAApp
{
    public class ImageSliderViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        private List<string> m_resourceIds;
        private string m_title;
        private List<DotViewModel> m_dots;
        public const string IndexPropertyName = "Index";
        private int m_index;
        private RelayCommand m_relayCommand;
        private string m_nextCommandText;
        private RelayCommand m_skipCommand;

        public ImageSliderViewModel(List<string> resourceIds)
        {
            // Rejecting null or empty input keeps the list non-empty, so ResourceId and the Index
            // clamp always have at least one valid position.
            if (resourceIds == null || resourceIds.Count == 0)
            {
                throw new ArgumentException();
            }
            // The list is copied, so later changes to the caller's list cannot change the slide
            // count that the dots were built for.
            m_resourceIds = new List<string>(resourceIds);
            m_dots = Enumerable.Range(0, m_resourceIds.Count).Select(i => new DotViewModel(i, this)).ToList();
            // Sets the caption and skip flag for index 0; with a single entry this already gives
            // "Done" and hides skip.
            UpdateButtons();
        }

        public event EventHandler CloseRequest;

        public string Title
        {
            get { return m_title; }
            set { Set(() => Title, ref m_title, value); }
        }

        public List<DotViewModel> Dots { get { return m_dots; } }
        public string ResourceId { get { return m_resourceIds[m_index]; } }

        public int Index
        {
            get { return m_index; }
            set
            {
                // Clamps to 0..Count-1 before storing: with 3 entries, 5 becomes 2 and -1 becomes
                // 0. Dependent properties update only when Set reports an actual change.
                if (Set(IndexPropertyName, ref m_index, Math.Max(0, Math.Min(value, m_resourceIds.Count - 1))))
                {
                    RaisePropertyChanged(() => ResourceId);
                    UpdateButtons();
                }
            }
        }

        private void UpdateButtons()
        {
            // Skip is offered on every entry except the last, where Next already closes.
            SkipButtonVisible = m_index < m_resourceIds.Count - 1;
            NextCommandText = SkipButtonVisible ? "Next" : "Done";
        }

        private bool m_skipButtonVisible = true;
        public bool SkipButtonVisible
        {
            get { return m_skipButtonVisible; }
            set { Set(() => SkipButtonVisible, ref m_skipButtonVisible, value); }
        }

        public RelayCommand NextCommand
        {
            get
            {
                return m_relayCommand ?? (m_relayCommand = new RelayCommand(() =>
                {
                    // On the last entry Next closes through SkipCommand instead of incrementing,
                    // so Index never passes the end.
                    if (Index < m_resourceIds.Count - 1)
                    {
                        Index++;
                    }
                    else
                    {
                        SkipCommand.Execute(null);
                    }
                }));
            }
        }

        public string NextCommandText
        {
            get { return m_nextCommandText; }
            set { Set(() => NextCommandText, ref m_nextCommandText, value); }
        }

        public RelayCommand SkipCommand
        {
            get
            {
                return m_skipCommand ?? (m_skipCommand = new RelayCommand(() =>
                {
                    if (CloseRequest != null)
                    {
                        CloseRequest(this, EventArgs.Empty);
                    }
                }));
            }
        }
    }


    /// <summary>
    /// One indicator per slide: Opacity is 1 while the parent's Index equals this dot's index and
    /// 0.5 otherwise.
    /// </summary>
    public class DotViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        private ImageSliderViewModel m_vm;
        private int m_index;

        public DotViewModel(int index, ImageSliderViewModel vm)
        {
            m_index = index;
            m_vm = vm;
            m_vm.PropertyChanged += (s, e) =>
            {
                // A null property name means all properties changed, so it is treated like an
                // Index change.
                if (e.PropertyName is null || e.PropertyName == ImageSliderViewModel.IndexPropertyName)
                {
                    UpdateOpacity();
                }
            };
            // Sets the starting opacity, because the parent's index may already match before any
            // change event.
            UpdateOpacity();
        }

        public int Index { get { return m_index; } }

        private double m_opacity = 0.5;
        public double Opacity
        {
            get { return m_opacity; }
            set { Set(() => Opacity, ref m_opacity, value); }
        }

        private void UpdateOpacity()
        {
            Opacity = m_vm.Index == m_index ? 1 : 0.5;
        }
    }
}
