/*
 * Checks what the form shows right after launch. The theory runs once per language. It waits until
 * the view button's text is translated, then reads the title (control null), the current version
 * and the update button.
 */
using System.IO;
using Xunit;

namespace EvtaTra.Tests
{
    /// <summary>
    /// 启动：按 Language.ini 的语言显示界面，显示 UpdaterConfig.xml 中的当前版本
    /// </summary>
    public class StartTests
    {
        [Theory]
        [InlineData("English", "Software Update", "The current system version:V1.0.0", "Update", "View")]
        [InlineData("Chinese", "软件更新", "当前系统版本：V1.0.0", "更新", "查看更新内容")]
        public void ShowsTheLabelsOfTheLanguageAndTheCurrentVersion(string language, string title, string nowVersion, string update, string view)
        {
            using (Updater u = new Updater(language))
            {
                Updater.WaitFor(() => u.Text("view") == view);
                Assert.Equal(title, u.Text(null));
                Assert.Equal(nowVersion, u.Text("nowversion"));
                Assert.Equal(update, u.Text("update"));
            }
        }

        [Fact]
        public void AConfigurationThatCannotBeParsedShowsItsState()
        {
            // A truncated XML document makes loading the configuration fail.
            using (Updater u = new Updater(prepare: () => File.WriteAllText(Path.Combine(Updater.Dir, "UpdaterConfig.xml"), "<config><nowVersion>")))
                u.WaitState("State: The configuration file could not be read!");
        }
    }
}
