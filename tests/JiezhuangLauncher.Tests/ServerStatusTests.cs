/*
 * Checks the launcher's server status query against the StatusServer program and checks its
 * variable-length integer coding. The status test starts that program on a free port with 7 online
 * and 50 max, waits for its startup line, and reads the counts back from the argument array. A
 * second query to a port where nothing listens must fail and zero the outputs.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class ServerStatusTests : LauncherTestBase
{
    [Fact]
    public void StatusQueryReadsCountsFromTheServerAndFailsWhereNoneListens()
    {
        int port = FreePort();
        ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(root, "StatusServer.exe"), port + " 7 50");
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        using (Process server = Process.Start(psi))
        {
            try
            {
                // The server prints this line only after its listener has started, so reading it
                // first keeps the query from reaching a port that is not yet listening.
                server.StandardOutput.ReadLine();
                // The three zeros are outputs filled by TryQueryServer: the online count, the max
                // count and a third value that has to be at least zero.
                object[] args = { "127.0.0.1", port, 0, 0, 0 };
                Assert.True((bool)Call(typeof(JiezhuangLauncher), "TryQueryServer", args));
                Assert.Equal(7, args[2]);
                Assert.Equal(50, args[3]);
                Assert.True((int)args[4] >= 0);
            }
            finally { server.Kill(); }
        }
        // The outputs start at 5 so that the assert below proves a failed query sets them back to
        // 0.
        object[] none = { "127.0.0.1", FreePort(), 5, 5, 5 };
        Assert.False((bool)Call(typeof(JiezhuangLauncher), "TryQueryServer", none));
        Assert.Equal(new object[] { 0, 0, 0 }, new object[] { none[2], none[3], none[4] });
    }

    [Fact]
    public void VarIntsUseSevenBitGroupsLowFirst()
    {
        MemoryStream ms = new MemoryStream();
        Call(typeof(JiezhuangLauncher), "WriteVarInt", ms, 300);
        Call(typeof(JiezhuangLauncher), "WriteVarInt", ms, -1);
        // 300 is binary 1 0010 1100: the low seven bits give 0x2C plus the 0x80 continue bit, so
        // 0xAC, then 300 >> 7 = 2 gives 0x02. -1 is written as the unsigned 0xFFFFFFFF, which
        // gives four 0xFF bytes and a final 0x0F.
        Assert.Equal(new byte[] { 0xAC, 0x02, 0xFF, 0xFF, 0xFF, 0xFF, 0x0F }, ms.ToArray());
        ms.Position = 0;
        Assert.Equal(300, Call(typeof(JiezhuangLauncher), "ReadVarInt", ms));
        Assert.Equal(-1, Call(typeof(JiezhuangLauncher), "ReadVarInt", ms));
        // The stream is used up after the two values, and here the launcher's reader gives -1 at
        // the end of the stream.
        Assert.Equal(-1, Call(typeof(JiezhuangLauncher), "ReadVarInt", ms));
        // Reading starts at offset 1 and the third element receives the number of bytes consumed:
        // 2 for 0xAC 0x02, with 0x7B left unread.
        object[] args = { new byte[] { 0x00, 0xAC, 0x02, 0x7B }, 1, 0 };
        Assert.Equal(300, Call(typeof(JiezhuangLauncher), "ReadVarInt", args));
        Assert.Equal(2, args[2]);
    }
}
