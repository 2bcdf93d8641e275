using GalaSoft.MvvmLight;
using Mirotix.Platform;

namespace IVAApp
{
    /// <summary>
    /// One choice of the arrangement of a mode's channels on screen.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class ChannelLayoutViewModel : ViewModelBase
    {
        public ChannelLayoutViewModel(ChannelLayout layout)
        {
            Layout = layout;
        }

        public ChannelLayout Layout { get; private set; }
    }
}
