/*
 * Checks that a design file loads with defaults for the fields it leaves out and is refused when
 * bad, and that the project-root search walks upward from a path.
 */
namespace TgTranslateDemo.Tests;

public class InterfaceDesignStoreTests
{
    [Fact]
    public void LoadsAGoodDesignAndRefusesABadElementOrBadJson()
    {
        using var folder = new TempFolder();
        var path = Path.Combine(folder.Path, "design.json");
        File.WriteAllText(path, """{"fontSize":15,"elements":[{"scope":"MainWindow","id":"MainWindow:ZoomInButton","clickAction":"ZoomResetButton","clickActionMode":"Replace"}]}""");

        var design = InterfaceDesignStore.LoadFromFile(path);
        Assert.Equal(15, design.FontSize);
        // The font family was left out of the JSON, so the class default remains.
        Assert.Equal("Microsoft YaHei UI", design.FontFamily);
        Assert.Equal("ZoomResetButton", Assert.Single(design.Elements).ClickAction);

        // Four bad files follow: an unknown scope, a non-hex colour, a null document and cut-off
        // JSON. Each one ends as InvalidDataException.
        File.WriteAllText(path, """{"elements":[{"scope":"Nowhere","id":"x"}]}""");
        Assert.Throws<InvalidDataException>(() => InterfaceDesignStore.LoadFromFile(path));
        File.WriteAllText(path, """{"accentColor":"red"}""");
        Assert.Throws<InvalidDataException>(() => InterfaceDesignStore.LoadFromFile(path));
        File.WriteAllText(path, "null");
        Assert.Throws<InvalidDataException>(() => InterfaceDesignStore.LoadFromFile(path));
        File.WriteAllText(path, "{");
        Assert.Throws<InvalidDataException>(() => InterfaceDesignStore.LoadFromFile(path));
    }

    [Fact]
    public void FindsTheNearestFolderWithAProjectFile()
    {
        using var folder = new TempFolder();
        var nested = Directory.CreateDirectory(Path.Combine(folder.Path, "a", "b")).FullName;
        File.WriteAllText(Path.Combine(folder.Path, "app.csproj"), "<Project />");

        // The start file's folder does not exist, so the search passes over it and a/b and stops
        // at the folder holding app.csproj.
        Assert.Equal(folder.Path, InterfaceDesignStore.FindProjectRoot(Path.Combine(nested, "missing", "design.json")));
    }
}
