/*
 * Drives the launcher form through reflection to check how it moves and reads its saved files,
 * validates and records player names, opens the help window and runs an offline start through the
 * launch script. Each test builds a fresh launcher over files it writes first, because the
 * constructor reads the name, the name history and the settings once. The offline test expects the
 * script copied from the stubs folder, with that folder put first on PATH, to write a launcher.log
 * line, and it checks the saved files before and after each start.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class LauncherTests : LauncherTestBase
{
    [Fact]
    public void StartMovesOldSettingsIntoDataAndRestoresThem()
    {
        // Writing the files straight into root, not into data, tests that the constructor moves
        // them into data, as the next asserts check.
        File.WriteAllText(Path.Combine(root, "玩家名.txt"), "Steve_01", Encoding.UTF8);
        File.WriteAllText(Path.Combine(root, "玩家名历史.txt"), "Alex\r\n玩家\r\nab\r\nSteve_01\r\nAlex", Encoding.UTF8);
        File.WriteAllText(Path.Combine(root, "启动设置.txt"), "memory=8192\r\nwindow=1600x900\r\n", Encoding.UTF8);

        launcher = new JiezhuangLauncher();

        Assert.False(File.Exists(Path.Combine(root, "玩家名.txt")));
        Assert.Equal("Steve_01", ReadData("玩家名.txt"));
        Assert.Equal("memory=8192\r\nwindow=1600x900\r\n", ReadData("启动设置.txt"));
        Assert.Equal("Steve_01", Get<ComboBox>(launcher, "cboName").Text);
        // Of Alex, 玩家, ab, Steve_01 and Alex, only two items survive: 玩家 is not ASCII, ab has two
        // characters, and the second Alex is a duplicate.
        Assert.Equal(new object[] { "Alex", "Steve_01" }, Get<ComboBox>(launcher, "cboName").Items.Cast<object>());
        // The stored memory=8192 is shown as the 8 GB choice and window=1600x900 as 1600 × 900, so
        // saved values map back onto the combo box labels.
        Assert.Equal("8 GB · 高配", Get<ComboBox>(launcher, "cboMemory").Text);
        Assert.Equal("1600 × 900", Get<ComboBox>(launcher, "cboSize").Text);
    }

    [Fact]
    public void StateFallsBackToHistoryAndDefaultsForUnknownValues()
    {
        // No 玩家名.txt is written, so the name box has to take the first history line.
        WriteData("玩家名历史.txt", "Newest\r\nOlder");
        WriteData("启动设置.txt", "memory=3000\r\nwindow=full\r\n");
        launcher = new JiezhuangLauncher();
        Assert.Equal("Newest", Get<ComboBox>(launcher, "cboName").Text);
        // 3000 is not one of the memory choices, so the 4 GB choice is selected instead.
        Assert.Equal("4 GB · 推荐", Get<ComboBox>(launcher, "cboMemory").Text);
        Assert.Equal("全屏", Get<ComboBox>(launcher, "cboSize").Text);
    }

    [Fact]
    public void NameRuleAllowsThreeToSixteenLettersDigitsAndUnderscore()
    {
        launcher = new JiezhuangLauncher();
        foreach (string good in new string[] { "abc", "Steve_01", "A234567890123456" })
            Assert.True((bool)Call(launcher, "ValidName", good), good);
        // Rejected in turn: two characters, seventeen characters, Chinese characters, a space,
        // hyphens and the empty string.
        foreach (string bad in new string[] { "ab", "A2345678901234567", "玩家名字", "two words", "a-b-c", "" })
            Assert.False((bool)Call(launcher, "ValidName", bad), bad);
    }

    [Fact]
    public void NameHistoryKeepsTenNewestFirstWithoutDuplicates()
    {
        StringBuilder history = new StringBuilder();
        // Twelve names, Name1 first, each followed by a line break.
        for (int i = 1; i <= 12; i++) history.Append("Name" + i + "\r\n");
        WriteData("玩家名历史.txt", history.ToString());
        launcher = new JiezhuangLauncher();
        Call(launcher, "SaveNameHistory", "Name5");
        string[] saved = ReadData("玩家名历史.txt").Split(new string[] { "\r\n" }, StringSplitOptions.None);
        // Name5 moves to the front and its old copy goes; the list is then cut to ten, so Name11
        // and Name12 drop off. Splitting with StringSplitOptions.None also shows that the saved
        // file has no trailing line break.
        Assert.Equal(new string[] { "Name5", "Name1", "Name2", "Name3", "Name4", "Name6", "Name7", "Name8", "Name9", "Name10" }, saved);
    }

    [Fact]
    public void HelpWindowOpensOnlyOnce()
    {
        Open();
        Call(launcher, "ShowHelp");
        Call(launcher, "ShowHelp");
        int open = 0;
        foreach (Form f in Application.OpenForms) if (f.Text == "新手帮助 · 界桩") open++;
        Assert.Equal(1, open);
        // Closing the help form keeps it out of Application.OpenForms, where the count above looks
        // for it.
        Get<Form>(launcher, "helpForm").Close();
    }

    [Fact]
    public void OfflineStartSavesSettingsAndRunsTheLaunchScript()
    {
        File.Copy(RepoPath("stubs/launcher.ps1"), Path.Combine(root, "launcher.ps1"));
        string stubs = RepoPath("stubs");
        // The StartsWith check keeps the stubs folder from being added again when the test runs
        // more than once in the same process.
        if (!Environment.GetEnvironmentVariable("PATH").StartsWith(stubs))
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Open();
        // ab breaks the name rule, so this start must write neither a log, nor the settings, nor
        // the name.
        Get<ComboBox>(launcher, "cboName").Text = "ab";
        bool returned = false;
        // The null is wrapped in an array so that it goes to StartGame as one argument instead of
        // standing for the whole argument list.
        launcher.BeginInvoke((MethodInvoker)delegate { Call(launcher, "StartGame", new object[] { null }); returned = true; });
        Assert.NotNull(PumpUntil(delegate { return returned; }));
        Assert.False(File.Exists(Path.Combine(root, "launcher.log")));
        Assert.False(File.Exists(Path.Combine(root, "data", "启动设置.txt")));
        Assert.False(File.Exists(Path.Combine(root, "data", "玩家名.txt")));

        // The spaces round the name are trimmed before saving, as the later asserts on 玩家名.txt and
        // the log show.
        Get<ComboBox>(launcher, "cboName").Text = " Steve_01 ";
        Get<ComboBox>(launcher, "cboMemory").SelectedIndex = 3;
        Get<ComboBox>(launcher, "cboSize").SelectedIndex = 2;

        Call(launcher, "StartGame", new object[] { null });
        // The button text changes as soon as StartGame returns, while busy is still set and the
        // script is still running.
        Assert.Equal("请稍候…", Get<Button>(launcher, "btnOffline").Text);
        Assert.Null(PumpUntil(delegate { return !Get<bool>(launcher, "busy"); }));

        Assert.Equal("离线登录", Get<Button>(launcher, "btnOffline").Text);
        Assert.Equal("Steve_01", ReadData("玩家名.txt"));
        Assert.StartsWith("Steve_01", ReadData("玩家名历史.txt"));
        Assert.Equal("memory=8192\r\nwindow=1600x900\r\n", ReadData("启动设置.txt"));
        // Memory index 3 and size index 2 come out as 8192M and 1600x900 in the script call.
        Assert.Equal("launch player=Steve_01 memory=8192M window=1600x900 premium=no",
            File.ReadAllLines(Path.Combine(root, "launcher.log")).Last());

        Get<ComboBox>(launcher, "cboSize").SelectedIndex = 4;
        Call(launcher, "StartGame", new object[] { null });
        Assert.Null(PumpUntil(delegate { return !Get<bool>(launcher, "busy"); }));
        // Size index 4 is saved as window=full, but the script is given window=fullscreen.
        Assert.Equal("memory=8192\r\nwindow=full\r\n", ReadData("启动设置.txt"));
        Assert.Equal("launch player=Steve_01 memory=8192M window=fullscreen premium=no",
            File.ReadAllLines(Path.Combine(root, "launcher.log")).Last());
    }
}
