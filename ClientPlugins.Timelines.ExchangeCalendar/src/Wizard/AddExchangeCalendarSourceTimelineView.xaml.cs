/*
 * Code-behind for the Exchange calendar wizard view: a ViewControl whose constructor only loads
 * its XAML-defined layout through InitializeComponent.
 */
using System.Windows.Markup;
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    /// <summary>
    /// Interaction logic for AddExchangeCalendarSourceTimelineView.xaml
    /// </summary>
    public partial class AddExchangeCalendarSourceTimelineView : ViewControl, IComponentConnector
    {
        public AddExchangeCalendarSourceTimelineView()
        {
            InitializeComponent();
            
        }
    }
}
