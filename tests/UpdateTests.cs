/*
 * Drives whole updates against the FTP stub. Each test serves its own update folder. The prepare
 * callback sets up local files before launch, then the test clicks update and waits on the state
 * text. Checks on files and on UpdaterConfig.xml come after the using block, once Dispose has
 * closed the program.
 */
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

namespace EvtaTra.Tests
{
    /// <summary>
    /// 点击更新之后：下载、校验、备份、拷贝、删除、记录新版本，启动主程序，关闭时写日志
    /// </summary>
    public class UpdateTests : IClassFixture<FtpServer>
    {
        /// <summary>
        /// Resolves a name inside the program folder. Forward slashes and .. are passed through
        /// unchanged.
        /// </summary>
        static string At(string name)
        {
            return Path.Combine(Updater.Dir, name);
        }

        static void DeleteFolder(string name)
        {
            if (Directory.Exists(At(name)))
                Directory.Delete(At(name), true);
        }

        [Fact]
        public void AnUpdateAcrossTwoVersionsUpdatesAddsAndDeletesFilesAndMakesAFolder()
        {
            // The two sets are named for versions 101 and 102. The first updates old.txt and
            // gone.txt and adds the folder plugins. The second adds docs\new.txt, deletes gone.txt
            // and lists a path that leaves the program folder. Only old.txt and docs\new.txt have
            // served content.
            FtpServer.Serve("V1.0.2", "100,101,102", new[]
            {
                FtpServer.Entry("file", "old.txt", "update") + FtpServer.Entry("file", "gone.txt", "update") + FtpServer.Entry("folder", "plugins", "update"),
                FtpServer.Entry("file", "docs\\new.txt", "update") + FtpServer.Entry("file", "gone.txt", "delete") + FtpServer.Entry("file", "..\\escape.txt", "update")
            }, "old.txt", "docs\\new.txt");
            using (Updater u = new Updater(prepare: () =>
            {
                File.WriteAllText(At("old.txt"), "old");
                File.WriteAllText(At("gone.txt"), "gone");
                // Removing docs and plugins first lets the later checks prove that the update
                // created them.
                DeleteFolder("docs");
                DeleteFolder("plugins");
            }))
            {
                u.WaitState("State: A new version is available.");
                u.Click("update");
                // Answering No keeps the main program from starting, so the form stays open for
                // the checks below.
                Updater.Answer(DialogResult.No);
                u.WaitState("State: Updates completed!");
                Assert.Equal("The current system version:V1.0.2", u.Text("nowversion"));
                Assert.Equal("Files downloaded:2/2", u.Text("yxz"));
            }
            // Serve gives each served file the text "new " followed by its listed name.
            Assert.Equal("new old.txt", File.ReadAllText(At("old.txt")));
            Assert.Equal("new docs\\new.txt", File.ReadAllText(At("docs/new.txt")));
            Assert.False(File.Exists(At("gone.txt")));
            Assert.True(Directory.Exists(At("plugins")));
            // The path that climbs out of the program folder must not be written one level above
            // it.
            Assert.False(File.Exists(At("../escape.txt")));
            Assert.Equal("V1.0.2", Updater.Config("nowVersion"));
        }

        [Fact]
        public void AFailedCopyRestoresTheBackedUpFiles()
        {
            // blocked.txt exists locally as a directory, so copying the file onto it fails.
            // sub/kept.txt must then hold its old text again, and the version must stay unchanged.
            FtpServer.Serve("V1.0.1", "100,101", new[] { FtpServer.Entry("file", "sub\\kept.txt", "update") + FtpServer.Entry("file", "blocked.txt", "update") }, "sub\\kept.txt", "blocked.txt");
            using (Updater u = new Updater(prepare: () =>
            {
                Directory.CreateDirectory(At("sub"));
                File.WriteAllText(At("sub/kept.txt"), "old");
                Directory.CreateDirectory(At("blocked.txt"));
            }))
            {
                u.WaitState("State: A new version is available.");
                u.Click("update");
                u.WaitState("State: The update failed; the files have been restored.");
            }
            Assert.Equal("old", File.ReadAllText(At("sub/kept.txt")));
            Assert.Equal("V1.0.0", Updater.Config("nowVersion"));
        }

        /// <summary>
        /// Three cases: the instruction set for 101 is deleted, the content file is deleted, or the
        /// content file is rewritten so its MD5 no longer matches MD5.xml.
        /// </summary>
        [Theory]
        [InlineData("fileOperate101.xml", null)]
        [InlineData("content/a.txt", null)]
        [InlineData("content/a.txt", "not what MD5.xml lists")]
        public void AServedFileMissingOrWrongStopsTheUpdateWithAnError(string file, string content)
        {
            FtpServer.Serve("V1.0.1", "100,101", new[] { FtpServer.Entry("file", "a.txt", "update") }, "a.txt");
            string served = Path.Combine(FtpServer.Served, "update", file);
            if (content == null)
                File.Delete(served);
            else
                File.WriteAllText(served, content);
            using (Updater u = new Updater())
            {
                u.WaitState("State: A new version is available.");
                u.Click("update");
                u.WaitState("State: System error!");
            }
            Assert.Equal("V1.0.0", Updater.Config("nowVersion"));
        }

        [Fact]
        public void YesOnTheQuestionStartsTheMainProgramAndCloses()
        {
            FtpServer.Serve("V1.0.1", "100,101", new[] { FtpServer.Entry("file", "a.txt", "update") }, "a.txt");
            using (Updater u = new Updater(prepare: () =>
            {
                // The main program becomes a shell script that writes started.txt. The file is
                // removed first so a leftover copy cannot pass the test. chmod makes the script
                // executable.
                Updater.Config("mainProgramName", "main.sh");
                File.Delete(At("started.txt"));
                File.WriteAllText(At("main.sh"), "#!/bin/sh\necho started > '" + At("started.txt") + "'\n");
                Process.Start("chmod", "+x " + At("main.sh")).WaitForExit();
            }))
            {
                u.WaitState("State: A new version is available.");
                u.Click("update");
                Updater.Answer(DialogResult.Yes);
                Updater.WaitFor(() => File.Exists(At("started.txt")));
                // The form has closed once no FileUpdateForm appears in OpenForms.
                Updater.WaitFor(() => Updater.OpenForm("FileUpdateForm") == null);
            }
        }

        [Fact]
        public void ClosingRemovesTheTempFoldersAndWritesTheLog()
        {
            FtpServer.Serve("V1.0.1", "100,101", new[] { FtpServer.Entry("file", "a.txt", "update") }, "a.txt");
            using (Updater u = new Updater())
            {
                u.WaitState("State: A new version is available.");
                // The temporary folder exists while the program runs and must be gone after Close.
                Assert.True(Directory.Exists(At("temp_ewji45ekd3fgjo32dffj1")));
                u.Close();
            }
            Assert.False(Directory.Exists(At("temp_ewji45ekd3fgjo32dffj1")));
            // Updater deletes updateLog.log before launch, so this log comes from this run only.
            string log = File.ReadAllText(At("updateLog.log"));
            Assert.Contains("[msg]: Server connection success!", log);
            Assert.Contains("Terminal time: ", log);
        }
    }
}
