/*
 * Code-behind for a wizard view whose constructor only loads its XAML-defined layout through
 * InitializeComponent.
 */
using Finkit.ManicTime.Client.Main.Views;
using System.Windows;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public partial class AddGoogleCalendarTimelineView : ViewControl
    {
        public AddGoogleCalendarTimelineView()
        {
            this.InitializeComponent();
        }
    }
}
