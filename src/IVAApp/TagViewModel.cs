using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Mirotix.Platform;

namespace IVAApp
{
    /// <summary>
    /// One tag as shown in a tag list, with the scope it was taken from.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class TagViewModel : ViewModelBase
    {
        private RelayCommand<TagViewModel> m_removeTagCommand;

        public TagViewModel(string tag, TagScope scope)
        {
            Tag = tag;
            Scope = scope;
        }

        public string Tag { get; private set; }

        public TagScope Scope { get; private set; }

        ////
        /// Remove this Tag; set by the owning tags view model, which knows where the tag is kept
        ///
        public RelayCommand<TagViewModel> RemoveTagCommand
        {
            get { return m_removeTagCommand; }
            set { Set(() => RemoveTagCommand, ref m_removeTagCommand, value); }
        }
    }
}
