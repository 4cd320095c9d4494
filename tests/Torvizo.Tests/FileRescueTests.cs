using Torvizo.Core.Rescue;

namespace Torvizo.Tests;

public class FileRescueTests
{
    [Fact]
    public void CopiesChosenFoldersUnderTheirNames_AndRefusesATargetInsideTheSource()
    {
        using var tmp = new TempDir();
        Directory.CreateDirectory(tmp.Sub("C", "Documenti", "Lettere"));
        File.WriteAllText(tmp.Sub("C", "Documenti", "Lettere", "a.txt"), "ciao");
        File.WriteAllText(tmp.Sub("C", "Documenti", "b.txt"), "mondo!");
        Directory.CreateDirectory(tmp.Sub("D", "Documenti"));
        File.WriteAllText(tmp.Sub("D", "Documenti", "b.txt"), "altro");

        var r = FileRescue.Copy([tmp.Sub("C", "Documenti"), tmp.Sub("D", "Documenti")], tmp.Sub("E"), null, default);

        Assert.Equal((3, 0, 15L), (r.Copied, r.Failed, r.Bytes));
        Assert.Equal("ciao", File.ReadAllText(tmp.Sub("E", "Documenti", "Lettere", "a.txt")));
        Assert.Equal("altro", File.ReadAllText(tmp.Sub("E", "Documenti (2)", "b.txt")));
        Assert.Throws<InvalidOperationException>(() => FileRescue.Copy([tmp.Sub("C")], tmp.Sub("C", "Documenti"), null, default));
    }
}
