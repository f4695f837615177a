/*
 * Tests the launcher's update path: fetching a JSON manifest over a local HTTP server, working out
 * which files to download and which to delete, applying the update, checking each download,
 * keeping paths inside the root, loading the notice and realigning the version. Files under test
 * go into the jz-update folder under root, and the manifest entries carry each file's SHA-1, size
 * and an optional url. Planning and download helpers are static and are called through reflection.
 * The incremental update runs on the form and is awaited by pumping until the updating field
 * clears.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class UpdateTests : LauncherTestBase
{
    private readonly LocalHttpServer http = new LocalHttpServer();
    /// <summary>
    /// A separate folder for each test instance, used for the download checks that must stay
    /// outside root.
    /// </summary>
    private readonly string temp = Path.Combine(Path.GetTempPath(), "jz-" + Guid.NewGuid().ToString("N"));
    private const string Dir = "jz-update";

    /// <summary>
    /// Removes what these tests add beyond the base cleanup: the HTTP server, the temp folder,
    /// realign.txt and the jz-update folder.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        http.Dispose();
        if (Directory.Exists(temp)) Directory.Delete(temp, true);
        File.Delete(Path.Combine(root, "realign.txt"));
        if (Directory.Exists(Path.Combine(root, Dir))) Directory.Delete(Path.Combine(root, Dir), true);
    }

    private static string Sha1(string text)
    {
        // Gives the hash of the UTF-8 bytes as uppercase hex with no dashes.
        using (SHA1 sha = SHA1.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
    }

    private static string Entry(string path, string text, string url)
    {
        // The path is put into the JSON as it stands, so a caller that wants backslashes has to
        // escape them already. The size is the UTF-8 byte count, which is what the size checks
        // compare against.
        return "{\"path\":\"" + path + "\",\"sha1\":\"" + Sha1(text) + "\",\"size\":" + Encoding.UTF8.GetByteCount(text)
            + (url == null ? "" : ",\"url\":\"" + url + "\"") + "}";
    }

    private void Local(string rel, string text)
    {
        string file = Path.Combine(root, Dir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, text);
    }

    private object Plan(object info, out long total)
    {
        // The last element is a long, boxed so that PlanUpdate can write the total byte count back
        // into it, which is read back below.
        object[] args = { info, root, 0L };
        object todo = Call(typeof(JiezhuangLauncher), "PlanUpdate", args);
        total = (long)args[2];
        return todo;
    }

    private static List<string> Paths(object files)
    {
        List<string> paths = new List<string>();
        foreach (object f in (IEnumerable)files) paths.Add(Get<string>(f, "Path"));
        return paths;
    }

    private object Remove(object info)
    {
        return Call(typeof(JiezhuangLauncher), "PlanRemove", info, root);
    }

    [Fact]
    public void UpdateFetchesChangedFilesAndRemovesStaleOnesOnlyWhenAllArrive()
    {
        Local("current.txt", "same");
        Local("config/size.txt", "short");
        Local("config/hash.txt", "abcd");
        Local("old/stale.jar", "x");
        http.Put("/client/files/jz-update/mods/new mod.jar", "new mod");
        http.Put("/client/files/jz-update/config/size.txt", "a longer text");
        http.Put("/elsewhere/hash.txt", "wxyq");
        // Entries without a url are served under client/files/ followed by their path, next to the
        // manifest. The entry for hash.txt points to a url serving wxyq instead of the listed
        // wxyz, so its first download must fail.
        http.Put("/client/latest.json", "{\"version\":\"26.4\",\"files\":["
            + Entry("jz-update/current.txt", "same", null) + "," + Entry("jz-update/mods/new mod.jar", "new mod", null) + ","
            + Entry("\\\\jz-update\\\\config\\\\size.txt", "a longer text", null) + ","
            + Entry("jz-update/config/hash.txt", "wxyz", http.BaseUrl + "elsewhere/hash.txt")
            + "],\"remove\":[\"jz-update/old/stale.jar\",\"jz-update/old/gone.jar\"]}");
        string url = http.BaseUrl + "client/latest.json";
        string stale = Path.Combine(root, Dir, "old", "stale.jar");

        object info = Call(typeof(JiezhuangLauncher), "FetchUpdate", url);
        long total;
        object todo = Plan(info, out total);
        // current.txt already matches and is left out. size.txt differs in length, while hash.txt
        // has the same four bytes as abcd but a different hash, so both are fetched.
        Assert.Equal(new string[] { "jz-update/mods/new mod.jar", "jz-update/config/size.txt", "jz-update/config/hash.txt" }, Paths(todo));
        // The sizes of new mod, a longer text and wxyz: 7 + 13 + 4 = 24.
        Assert.Equal(7 + 13 + 4, total);
        object deletes = Remove(info);
        // gone.jar does not exist under root, so only stale.jar is planned for deletion.
        Assert.Equal(new string[] { "jz-update/old/stale.jar" }, (List<string>)deletes);

        Open();
        Call(launcher, "StartIncrementalUpdate", info, todo, deletes, url);
        Assert.NotNull(PumpUntil(delegate { return !Get<bool>(launcher, "updating"); }));
        // One download failed, so the stale file must stay and no version may be recorded.
        Assert.True(File.Exists(stale));
        Assert.False(File.Exists(Path.Combine(root, "data", "版本.txt")));

        // Now that the url serves the listed content, the same manifest can be applied in full.
        http.Put("/elsewhere/hash.txt", "wxyz");
        info = Call(typeof(JiezhuangLauncher), "FetchUpdate", url);
        Call(launcher, "StartIncrementalUpdate", info, Plan(info, out total), Remove(info), url);
        Assert.NotNull(PumpUntil(delegate { return !Get<bool>(launcher, "updating"); }));
        Assert.Equal("new mod", File.ReadAllText(Path.Combine(root, Dir, "mods", "new mod.jar")));
        Assert.Equal("wxyz", File.ReadAllText(Path.Combine(root, Dir, "config", "hash.txt")));
        Assert.False(File.Exists(stale));
        Assert.Equal("26.4", ReadData("版本.txt"));
        Assert.Equal("客户端 26.4", Get<Label>(launcher, "lblVersion").Text);
        // Once the update has been applied, planning again finds nothing left to fetch.
        Assert.Empty(Paths(Plan(info, out total)));
    }

    [Fact]
    public void BadDownloadsAndPathsOutsideTheRootAreRefused()
    {
        Directory.CreateDirectory(temp);
        string target = Path.Combine(temp, "a.txt");
        File.WriteAllText(target, "old");
        http.Put("/a.txt", "new!");
        // The server sends four bytes but the expected size is 3.
        Assert.ThrowsAny<Exception>(delegate { Call(typeof(JiezhuangLauncher), "DownloadFile", http.BaseUrl + "a.txt", target, "", 3L); });
        // The size is right but the lowercase hash is that of other, so the hash check fails.
        Assert.ThrowsAny<Exception>(delegate { Call(typeof(JiezhuangLauncher), "DownloadFile", http.BaseUrl + "a.txt", target, Sha1("other").ToLowerInvariant(), 4L); });
        Assert.ThrowsAny<Exception>(delegate { Call(typeof(JiezhuangLauncher), "DownloadFile", http.BaseUrl + "missing.txt", target, "", 0L); });
        // After the three failures the target keeps its old text and no partial or temporary file
        // is left next to it.
        Assert.Equal("old", File.ReadAllText(target));
        Assert.Equal(new string[] { target }, Directory.GetFiles(temp));

        Assert.ThrowsAny<Exception>(delegate { Call(typeof(JiezhuangLauncher), "SafeCombine", temp, "../x"); });
        // This one descends into a first and then climbs two levels, so it leaves temp just like
        // ../x.
        Assert.ThrowsAny<Exception>(delegate { Call(typeof(JiezhuangLauncher), "SafeCombine", temp, "a/../../x"); });
    }

    [Fact]
    public void NoticeComesFromItsUrlElseTheLocalFile()
    {
        // The spaces and line break round the remote notice are trimmed before it is shown.
        http.Put("/notice.txt", "  今晚八点维护 \r\n");
        WriteData("公告地址.txt", http.BaseUrl + "notice.txt");
        WriteData("公告.txt", "本地公告");
        Open();
        Label notice = Get<Label>(launcher, "lblNotice");
        Call(launcher, "LoadNoticeAsync");
        Assert.Null(PumpUntil(delegate { return notice.Text == "今晚八点维护"; }));

        // A remote notice with nothing but whitespace gives way to the local 公告.txt.
        http.Put("/notice.txt", " \r\n");
        Call(launcher, "LoadNoticeAsync");
        Assert.Null(PumpUntil(delegate { return notice.Text == "本地公告"; }));

        // A notice url that does not exist on the server also falls back to the local file.
        WriteData("公告地址.txt", http.BaseUrl + "missing.txt");
        WriteData("公告.txt", "本地公告 2");
        Call(launcher, "LoadNoticeAsync");
        Assert.Null(PumpUntil(delegate { return notice.Text == "本地公告 2"; }));
    }

    [Fact]
    public void SilentCheckRealignsTheVersionWhenFilesAlreadyMatch()
    {
        // The local file already matches the manifest entry, so the check has nothing to download.
        File.WriteAllText(Path.Combine(root, "realign.txt"), "same");
        http.Put("/latest.json", "{\"version\":\"26.4\",\"files\":[" + Entry("realign.txt", "same", null) + "]}");
        WriteData("更新地址.txt", http.BaseUrl + "latest.json");
        Open();
        // True asks for a silent check; even with no files to fetch, it must record the manifest
        // version and show it on the label.
        Call(launcher, "CheckUpdate", true);
        Assert.Null(PumpUntil(delegate { return !Get<bool>(launcher, "updating"); }));
        Assert.Equal("26.4", ReadData("版本.txt"));
        Assert.Equal("客户端 26.4", Get<Label>(launcher, "lblVersion").Text);
    }
}
