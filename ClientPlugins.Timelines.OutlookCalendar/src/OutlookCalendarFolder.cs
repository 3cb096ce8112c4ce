/*
 * Holds a calendar folder's display name and identifier as plain, settable strings.
 */
namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarFolder
{
	private string name; private string id;

	public string Name
	{
		get { return name; }
		set { name = value; }
	}
	public string Id
	{
		get { return id; }
		set { id = value; }
	}
}
