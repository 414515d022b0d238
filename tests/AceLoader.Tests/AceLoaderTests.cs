// Drives the add-in through the stand-in host as the host program does, on an acade.rx and
// modules written into a temporary folder. Run with MONO_IOMAP=all and a MONO_REGISTRY_PATH of its own.
using System;
using System.Diagnostics;
using System.IO;
using AcadHost;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Private.Windows.ToolBars;
using Autodesk.Windows;
using Microsoft.Win32;
using Xunit;
using Core = Autodesk.AutoCAD.ApplicationServices.Core.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AceLoaderTests : IDisposable
{
    static readonly string AddIn = typeof(AceLoader.AceLoader).Assembly.Location;
    /// <summary>
    /// The database file that the tests expect the add-in to open at startup and delete at
    /// shutdown.
    /// </summary>
    static readonly string TempDB = Path.Combine(Path.GetTempPath(), "dummyload.mdb");
    /// <summary>
    /// A fresh folder for each test; Start adds it to the host's search path and writes acade.rx
    /// and the module files into it.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly StringWriter output = new StringWriter();
    readonly TextWriter console = Console.Out;

    public AceLoaderTests()
    {
        Directory.CreateDirectory(dir);
        // Waits for the script to finish before any test starts the add-in; console capture starts
        // only after it.
        Process.Start("sh", Path.Combine(Path.GetDirectoryName(AddIn), "../../../stubs/engine/install.sh")).WaitForExit();
        Console.SetOut(output);
    }

    public void Dispose()
    {
        // Stop runs before the documents are closed, so that each add-in's Terminate still sees
        // them. The loop that follows enumerates a copy, so CloseAndDiscard can remove items while
        // it runs.
        Host.Stop();
        foreach (Document document in Core.DocumentManager)
            document.CloseAndDiscard();
        var searchPath = HostApplicationServices.Current.SearchPath;
        // Keeps only the first search folder and points it back at the add-in's folder, which
        // StartupRefusedWithoutTheEngine replaces.
        searchPath.RemoveRange(1, searchPath.Count - 1);
        searchPath[0] = Path.GetDirectoryName(AddIn);
        // Set when a test makes the add-in call Quit; if it is left set, the next test's host loop
        // would stop at once.
        Core.QuitRequested = false;
        Console.SetOut(console);
        Directory.Delete(dir, true);
        File.Delete(TempDB);
    }

    string Output => output.ToString();

    void Start(string acadeRx, params string[] files)
    {
        File.WriteAllText(Path.Combine(dir, "acade.rx"), acadeRx);
        foreach (string file in files)
            File.WriteAllText(Path.Combine(dir, file), "");
        Host.Start(AddIn, new[] { dir, "a.dwg", "b.dwg" });
    }

    void AssertInOrder(params string[] texts)
    {
        int at = 0;
        foreach (string text in texts)
        {
            // Each search starts where the previous match began, so the texts must appear in the
            // order given. Because the position isn't moved past the match, an identical text can
            // match the same place again.
            at = Output.IndexOf(text, at, StringComparison.Ordinal);
            Assert.True(at >= 0, text + " missing, or out of order, in:\n" + Output);
        }
    }

    [Fact]
    public void StartupLoadsTheModuleList()
    {
        // Copying a real .NET executable as asm.dll gives the add-in an assembly it can load as an
        // extension; bad.dll is an empty file.
        File.Copy(Path.Combine(Path.GetDirectoryName(AddIn), "acade", "AceDriverTest.exe"), Path.Combine(dir, "asm.dll"));
        // Lines starting with ";" or "//" and blank or whitespace-only lines are expected to be
        // skipped. A missing module with a "?" prefix is expected to be skipped silently. The test
        // expects required.arx and x.txt to be reported by bare name, bad.dll by full path, and
        // aceaddin.arx to be neither loaded nor named.
        Start("; note\n// skipped.arx\n\n \t\na.arx\n? optional.arx\nrequired.arx\nb.crx\nasm.dll\nbad.dll\nx.txt\naceaddin.arx\n",
            "skipped.arx", "a.arx", "b.crx", "bad.dll", "x.txt", "aceaddin.arx");

        AssertInOrder("database opened: " + TempDB, "loading application...\n",
            "module loaded: " + Path.Combine(dir, "a.arx"), "module loaded: " + Path.Combine(dir, "b.crx"),
            "extension loaded: " + Path.Combine(dir, "asm.dll"),
            "following modules were not loaded:\nrequired.arx\n" + Path.Combine(dir, "bad.dll") + "\nx.txt\nload required Ace modules\n");
        Assert.DoesNotContain("skipped.arx", Output);
        Assert.DoesNotContain("optional.arx", Output);
        Assert.DoesNotContain("aceaddin", Output);
    }

    [Fact]
    public void StartupWithNoDocumentLoadsTheModuleList()
    {
        // There is no Host.Start here, so no document is open when the add-in loads.
        File.WriteAllText(Path.Combine(dir, "acade.rx"), "a.arx\n");
        File.WriteAllText(Path.Combine(dir, "a.arx"), "");
        HostApplicationServices.Current.SearchPath.Add(dir);
        Autodesk.AutoCAD.Runtime.ExtensionLoader.Load(AddIn);

        Assert.Contains("module loaded: " + Path.Combine(dir, "a.arx"), Output);
    }

    [Fact]
    public void StartupRebrandsTheHost()
    {
        var toolBar = (ToolBarControl)ComponentManager.InfoCenterToolBar;
        // Disabled first, so the assertion shows that the add-in itself enables the ninth
        // InfoCenter toolbar item.
        toolBar.Source.Items[8].IsEnabled = false;
        Start("");

        Assert.Equal("Autodesk AutoCAD Electrical", Core.MainWindow.Text);
        Assert.Equal(16, TaskDialog.DefaultWindowIcon.Width);
        Assert.True(toolBar.Source.Items[8].IsEnabled);
        Assert.Contains("usage-data waypoint: W_ACE_ACELAUNCHED", Output);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void StartupRefusedWithoutTheEngine(bool registered)
    {
        // Both cases are expected to fail the engine check: one points the host folder at a folder
        // holding only an empty acad.exe, and the other removes the engine's registry key.
        if (registered)
        {
            string hostWithoutTest = Directory.CreateDirectory(Path.Combine(dir, "host")).FullName;
            File.WriteAllText(Path.Combine(hostWithoutTest, "acad.exe"), "");
            HostApplicationServices.Current.SearchPath[0] = hostWithoutTest;
        }
        else
            Registry.ClassesRoot.DeleteSubKeyTree("Microsoft.ACE.OLEDB.12.0");
        // The test expects this file to survive a refused startup.
        File.WriteAllText(TempDB, "");
        Start("a.arx\n", "a.arx");
        Core.RaiseIdle();
        Host.Stop();

        // This checks everything from the first AceMgdUtils line onward. No other AceMgdUtils line
        // may come before the error, and nothing may follow the quit, even after the second Idle
        // and Stop. If no such line exists, Substring throws and the test fails.
        Assert.Equal("[AceMgdUtils] database engine error: the engine is not installed or can't connect\n"
            + "[host] document closed without saving: a.dwg\n[host] document closed without saving: b.dwg\n[host] quitting\n",
            Output.Substring(Output.IndexOf("[AceMgdUtils]")));
        Assert.True(Core.QuitRequested);
        Assert.True(File.Exists(TempDB));
    }

    [Fact]
    public void SearchForwardsOnlyPaletteZero()
    {
        Start("");
        Host.Execute("SEARCH 1 other");
        Host.Execute("SEARCH 0 cable");

        Assert.DoesNotContain("other", Output);
        Assert.Contains("[AceMgdUtils] search: cable (acade.rx found: True)\n", Output);
    }

    [Fact]
    public void HelpButtonOpensTheHelpFile()
    {
        Start("");
        Host.Execute("HELP");

        Assert.EndsWith("[host] help opened: AceHelp.chm, topic \"\"\n", Output);
    }

    [Fact]
    public void ShutdownUndoesTheStartup()
    {
        Start("a.arx\nb.crx\n", "a.arx", "b.crx");
        Host.Stop();
        // After Stop, the add-in is expected to have detached from the search event, so this query
        // must print nothing.
        Host.Execute("SEARCH 0 after");

        AssertInOrder("module unloaded: " + Path.Combine(dir, "b.crx"), "module unloaded: " + Path.Combine(dir, "a.arx"),
            "database closed: " + TempDB);
        Assert.DoesNotContain("after", Output);
        Assert.False(File.Exists(TempDB));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ModFileFoundOnlyUnderAcadeOrNowhere(bool underAcade)
    {
        if (underAcade)
            File.WriteAllText(Directory.CreateDirectory(Path.Combine(dir, "Acade")).FullName + "/acade.rx", "");
        // The only support folder added is dir/support, a sibling of dir/Acade. The test therefore
        // expects the add-in to find acade.rx in that Acade folder and in no other place. With no
        // .dwg argument, Drawing1.dwg is opened.
        Host.Start(AddIn, new[] { Directory.CreateDirectory(Path.Combine(dir, "support")).FullName });
        Host.Execute("SEARCH 0 q");

        Assert.Contains(underAcade ? "load required Ace modules" : "unable to find the mod file", Output);
        Assert.Contains("acade.rx found: " + underAcade, Output);
        Assert.Equal(underAcade, Output.Contains("main window title"));
    }
}
