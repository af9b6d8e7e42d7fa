using System.IO;
using Oblerio.Dali.DaliDifferencesFile;
using Xunit;

public class DifferencesFileTests
{
    [Fact]
    public void ModuleWithoutLinesLoadsWithDefaultLine()
    {
        var xml = "<Differences><Modules><Module LogicalIndex=\"1\" LastId=\"3\"><Groups/><Scenes/></Module></Modules></Differences>";
        var file = new DaliDifferencesFile();
        file.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml)));
        Assert.Equal(0, file.TotalChangeCount);
    }
}
