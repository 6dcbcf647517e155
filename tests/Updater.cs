/*
 * Harness that runs the updater in-process and works its form. The constructor resets the config,
 * language and log, points the config at the FTP stub and runs prepare. It then invokes the entry
 * point on a background STA thread and waits for the new FileUpdateForm. Reads and clicks go
 * through Form.Invoke so they run on that thread. Close answers any open message box, joins worker
 * threads, closes the form and joins the UI thread. Parallel tests are disabled because every test
 * shares one program folder and one port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvtaTra.Tests
{
    /// <summary>
    /// 像 Main 一样启动更新程序，读它的控件，改它文件夹中的配置
    /// </summary>
    public sealed class Updater : IDisposable
    {
        /// <summary>
        /// The test run's folder, which holds the program, its config, the original copy and
        /// ftpserver.py.
        /// </summary>
        public static readonly string Dir = Application.StartupPath;
        public readonly Form Form;
        private readonly Thread thread;

        /// <summary>
        /// 恢复配置与语言，删除上次的日志，再像 Main 一样启动程序
        /// </summary>
        public Updater(string language = "English", Action prepare = null)
        {
            // Overwriting from the original folder undoes config changes made by earlier tests.
            File.Copy(Path.Combine(Dir, "original", "UpdaterConfig.xml"), Path.Combine(Dir, "UpdaterConfig.xml"), true);
            File.WriteAllText(Path.Combine(Dir, "Language.ini"), "[Language]\nlanguage=" + language + "\n");
            File.Delete(Path.Combine(Dir, "updateLog.log"));
            // prepare runs after this, so a test can still replace the address.
            Config("ipAddress", Encode("ftp://127.0.0.1:" + FtpServer.Port));
            prepare?.Invoke();
            // Forms already open are recorded so a form left over from an earlier run is not taken
            // for the new one.
            Form[] before = Application.OpenForms.Cast<Form>().ToArray();
            thread = new Thread(() => typeof(FileUpdateForm).Assembly.EntryPoint.Invoke(null, null));
            thread.SetApartmentState(ApartmentState.STA);
            // As a background thread, a hung UI thread cannot keep the test process alive.
            thread.IsBackground = true;
            thread.Start();
            //Mono 可能在 Load 之前就把窗体放进 OpenForms，所以测试都等待它们要看的结果
            Form = WaitFor(() => OpenForm("FileUpdateForm", before));
        }

        /// <summary>
        /// Inverse of jiami.doubleJiem: the Base64 of the UTF-8 bytes of the text's Base64.
        /// </summary>
        public static string Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(text))));
        }

        /// <summary>
        /// 读或写 UpdaterConfig.xml 中的一项
        /// </summary>
        public static string Config(string element, string value = null)
        {
            // Without a value it only reads. With one, it sets the first element of that name,
            // saves, and returns the new text. A missing element makes the indexer give null, so
            // the call throws.
            XmlDocument xd = new XmlDocument();
            xd.Load(Path.Combine(Dir, "UpdaterConfig.xml"));
            if (value != null)
            {
                xd.GetElementsByTagName(element)[0].InnerText = value;
                xd.Save(Path.Combine(Dir, "UpdaterConfig.xml"));
            }
            return xd.GetElementsByTagName(element)[0].InnerText;
        }

        /// <summary>
        /// 打开着的窗体，不算 before 中的
        /// </summary>
        public static Form OpenForm(string typeName, Form[] before = null)
        {
            // OpenForms can change while it is enumerated from this thread. The exception counts
            // as not found, so WaitFor simply polls again.
            try
            {
                return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == typeName && (before == null || !before.Contains(f)));
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns at the first value that differs from default (null, false, 0), polling every 100
        /// ms. After the deadline the assertion fails with "timed out". Exceptions from get are not
        /// caught.
        /// </summary>
        public static T WaitFor<T>(Func<T> get, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                T value = get();
                if (!Equals(value, default(T)))
                    return value;
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Reads a private instance field of the form by reflection. An unknown name makes GetField
        /// return null and the call throw.
        /// </summary>
        private T Field<T>(string name)
        {
            return (T)typeof(FileUpdateForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public string Text(string control)
        {
            // A null name reads the form's title. Otherwise it reads the first control with that
            // name anywhere in the tree, and an unknown name throws.
            return (string)Form.Invoke(new Func<string>(() => control == null ? Form.Text : Form.Controls.Find(control, true)[0].Text));
        }

        public bool Enabled(string control)
        {
            return (bool)Form.Invoke(new Func<bool>(() => Form.Controls.Find(control, true)[0].Enabled));
        }

        /// <summary>
        /// 等状态栏显示指定文本
        /// </summary>
        public void WaitState(string text)
        {
            try
            {
                WaitFor(() => Text("state") == text);
            }
            catch (Exception)
            {
                // On timeout this reports the expected and actual state instead of only "timed
                // out". If the text arrived meanwhile, throw still fails the test.
                Assert.Equal(text, Text("state"));
                throw;
            }
        }

        public void Click(string button)
        {
            Form.Invoke(new MethodInvoker(() => ((Button)Form.Controls.Find(button, true)[0]).PerformClick()));
        }

        /// <summary>
        /// 回答更新线程弹出的消息框
        /// </summary>
        public static void Answer(DialogResult result)
        {
            // Setting DialogResult on the modal box closes it with that answer.
            Form box = WaitFor(() => OpenForm("MessageBoxForm"));
            box.Invoke(new MethodInvoker(() => box.DialogResult = result));
        }

        public void Close()
        {
            // An open box is answered No so the thread that showed it can go on and end.
            Form box = OpenForm("MessageBoxForm");
            if (box != null)
                box.Invoke(new MethodInvoker(() => box.DialogResult = DialogResult.No));
            //窗体关闭后 Mono 的 Invoke 在后台线程上无限递归，所以先等检查与更新线程结束
            foreach (string name in new[] { "td", "th" })
                Field<Thread>(name)?.Join(30000);
            // BeginInvoke does not wait on the UI thread. Main then gets up to 10 s to return.
            if (thread.IsAlive)
                Form.BeginInvoke(new MethodInvoker(Form.Close));
            thread.Join(10000);
        }

        public void Dispose()
        {
            Close();
        }
    }

    /// <summary>
    /// stubs/ftpserver.py 在 127.0.0.1 上提供 Served 文件夹
    /// </summary>
    public sealed class FtpServer : IDisposable
    {
        /// <summary>
        /// Used by both the stub and the config address; CheckTests treats Port + 1 as a port with
        /// no listener.
        /// </summary>
        public const int Port = 2122;
        /// <summary>
        /// Lives in the temp directory across tests; Serve replaces only its update subfolder.
        /// </summary>
        public static readonly string Served = Path.Combine(Path.GetTempPath(), "fileupdate-tests-served");
        private readonly Process process;

        public FtpServer()
        {
            Directory.CreateDirectory(Served);
            // Runs ftpserver.py from the program folder with the served folder, credentials and
            // port. exec replaces the shell with python, so Kill stops the server itself.
            process = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"exec /usr/bin/python3 ftpserver.py '" + Served + "' updater secret " + Port + " 2>/dev/null\"") { UseShellExecute = false, WorkingDirectory = Updater.Dir });
            // Waits up to 10 s for the port to accept TCP. It fails at once if the process has
            // already exited.
            Updater.WaitFor(() =>
            {
                Assert.False(process.HasExited, "ftpserver.py has exited: is port " + Port + " in use?");
                try
                {
                    new TcpClient("127.0.0.1", Port).Close();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }, 10);
        }

        /// <summary>
        /// 换上新的共享目录 update：最新版本、所有版本号、各版本的指令集与 content 中的文件及其 MD5
        /// </summary>
        public static void Serve(string newest, string allVersions, string[] instructions, params string[] files)
        {
            // Rebuilding the whole folder keeps files changed or deleted by a previous test out.
            string update = Path.Combine(Served, "update");
            if (Directory.Exists(update))
                Directory.Delete(update, true);
            Directory.CreateDirectory(Path.Combine(update, "content"));
            File.WriteAllText(Path.Combine(update, "newVersion.txt"), newest + "\n");
            File.WriteAllText(Path.Combine(update, "allVersions.txt"), allVersions + "\n");
            File.WriteAllText(Path.Combine(update, "newInfo_en.txt"), "what is new in " + newest);
            // Set i is named after numbers[i + 1], so the first listed number gets no set. For
            // example, "100,101,102" with two sets gives fileOperate101.xml and
            // fileOperate102.xml.
            string[] numbers = allVersions.Split(',');
            for (int i = 0; i < instructions.Length; i++)
                File.WriteAllText(Path.Combine(update, "fileOperate" + numbers[i + 1] + ".xml"), "<root>" + instructions[i] + "</root>");
            StringBuilder md5 = new StringBuilder("<root>");
            foreach (string file in files)
            {
                // Backslashes become folders under content, while MD5.xml keeps the name as
                // listed. The hash is uppercase hex without dashes.
                string local = Path.Combine(update, "content", file.Replace('\\', '/'));
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                File.WriteAllText(local, "new " + file);
                string hash = BitConverter.ToString(MD5.Create().ComputeHash(File.ReadAllBytes(local))).Replace("-", "");
                md5.Append("<path><filename>" + file + "</filename><MD5>" + hash + "</MD5></path>");
            }
            File.WriteAllText(Path.Combine(update, "MD5.xml"), md5 + "</root>");
        }

        /// <summary>
        /// 指令集中的一项
        /// </summary>
        public static string Entry(string name, string file, string operate)
        {
            return "<path name=\"" + name + "\"><file>" + file + "</file><operate>" + operate + "</operate></path>";
        }

        public void Dispose()
        {
            // Runs when xUnit disposes the class fixture, after the test class finishes.
            process.Kill();
            process.WaitForExit();
        }
    }
}
