/*
 * Lets a click on the already selected tag clear the list's selection. Mouse down notes that the
 * pressed tag is the selected one, and mouse up then sets SelectedItem to null and resets the
 * flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace IVAApp.WPF.Views
{
    /// <summary>
    /// Interaction logic for TagsBarView.xaml
    /// </summary>
    public partial class TagsBarView : UserControl
    {
        public TagsBarView()
        {
            InitializeComponent();
            m_deselect = false;
        }

        private void OnTagMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The sender's DataContext must be a TagViewModel, because a failed as-cast leaves
            // null and the Equals call then throws.
            if (((sender as FrameworkElement).DataContext as TagViewModel).Equals(m_tagsListView.SelectedItem))
            {
                m_deselect = true;
            }
        }

        private void OnTagMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (m_deselect)
            {
                m_tagsListView.SelectedItem = null;
                m_deselect = false;
            }
        }

        bool m_deselect;
    }
}
