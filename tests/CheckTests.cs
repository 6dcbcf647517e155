/*
 * Tests the version check that runs at launch and the view button. The constructor runs before
 * every test and serves a fresh update folder: newest V1.0.1, versions 100 and 101, and one update
 * of a.txt. The restored local config reports V1.0.0, so by default an update is offered. Single
 * tests change the config or the served files before launching.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace EvtaTra.Tests
{
    /// <summary>
    /// 启动时检查更新，以及查看更新内容
    /// </summary>
    public class CheckTests : IClassFixture<FtpServer>
    {
        public CheckTests()
        {
            FtpServer.Serve("V1.0.1", "100,101", new[] { FtpServer.Entry("file", "a.txt", "update") }, "a.txt");
        }

        [Fact]
        public void ANewerVersionServedEnablesUpdateAndView()
        {
            using (Updater u = new Updater())
            {
                u.WaitState("State: A new version is available.");
                Assert.Equal("The newest system version:V1.0.1", u.Text("newversion"));
                Assert.True(u.Enabled("update"));
                Assert.True(u.Enabled("view"));
            }
        }

        [Fact]
        public void TheSameVersionServedKeepsTheButtonsDisabled()
        {
            // Making the local version equal to the served newest leaves nothing to update.
            using (Updater u = new Updater(prepare: () => Updater.Config("nowVersion", "V1.0.1")))
            {
                u.WaitState("State: This is already the newest version.");
                Assert.False(u.Enabled("update"));
                Assert.False(u.Enabled("view"));
            }
        }

        [Fact]
        public void NoServerListeningShowsThatItCannotBeReached()
        {
            // The address is encoded the same way as the real one but points one port past the
            // stub, where nothing listens.
            using (Updater u = new Updater(prepare: () => Updater.Config("ipAddress", Updater.Encode("ftp://127.0.0.1:" + (FtpServer.Port + 1)))))
                u.WaitState("State: The update server cannot be reached!");
        }

        [Fact]
        public void AListedFileMissingOnTheServerShowsThatTheDownloadFailed()
        {
            // Deleting allVersions.txt after Serve makes that download fail.
            File.Delete(Path.Combine(FtpServer.Served, "update", "allVersions.txt"));
            using (Updater u = new Updater())
            {
                u.WaitState("State: The configuration files could not be downloaded!");
                //下载失败后本地文件已关闭，不再被占用
                File.Open(Path.Combine(Updater.Dir, "temp_ewji45ekd3fgjo32dffj1", "allVersions.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
            }
        }

        [Fact]
        public void ViewShowsTheInfoTextOfTheLanguageInUse()
        {
            // Serve writes only newInfo_en.txt, so the Chinese text is written here.
            File.WriteAllText(Path.Combine(FtpServer.Served, "update", "newInfo_ch.txt"), "新版本的内容");
            using (Updater u = new Updater("Chinese"))
            {
                Updater.WaitFor(() => u.Enabled("view"));
                u.Click("view");
                Form mf = Updater.WaitFor(() => Updater.OpenForm("MessageForm"));
                // The message form's controls belong to the program's UI thread, so the text is
                // read through Invoke.
                Assert.Equal("新版本的内容", (string)mf.Invoke(new System.Func<string>(() => mf.Controls.Find("content", true)[0].Text)));
                // Closed here so the form does not outlive the test and block the next one.
                mf.Invoke(new MethodInvoker(mf.Close));
            }
        }
    }
}
