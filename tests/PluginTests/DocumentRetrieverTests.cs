/*
 * Runs each named document retriever that the loaded host holds and expects no document back in
 * two cases. In one, the window gives the process name of the retriever's own program with a
 * made-up handle. In the other, it is a Notepad window that belongs to none of them.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace PluginTests;

public class DocumentRetrieverTests(LoadedHost host) : IClassFixture<LoadedHost>
{
    /// <summary>
    /// Picks the retriever by its runtime class name, spelled as the class is; Assert.Single fails
    /// the test if the host holds none or more than one such class.
    /// </summary>
    private IDocumentRetreiver Retriever(string name) =>
        Assert.Single(host.All<IDocumentRetreiver>(), r => r.GetType().Name == name);

    [Theory]
    [InlineData("AcrobatRetreiver", "AcroRd32")]
    [InlineData("FileExplorerRetriever", "explorer")]
    [InlineData("MsProjectRetriever", "WINPROJ")]
    public void OwnProgramThatIsNotRunningGivesNoDocument(string retriever, string process)
    {
        // Handle 42 comes from no window the test opened, so there is no document behind it even
        // though the process name is the retriever's own.
        Assert.Null(Retriever(retriever).GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = "Plan - x", WindowHandle = 42 }));
    }

    [Theory]
    [InlineData("AcrobatRetreiver")]
    [InlineData("FileExplorerRetriever")]
    [InlineData("MsProjectRetriever")]
    public void AnotherProgramsWindowGivesNoDocument(string retriever)
    {
        Assert.Null(Retriever(retriever).GetDocument(new ApplicationInfo { ProcessName = "notepad", WindowTitle = "a.txt - Notepad" }));
    }
}
