/*
 * Implements a Windows Forms updater that fetches new program files over FTP, checks them against
 * MD5 values, and installs them into the application folder. On load, it reads the language choice
 * and UpdaterConfig.xml, deletes leftover temp folders, and starts a background thread
 * (DownloadPzwj) that downloads the MD5 list, the latest version number, the release notes and the
 * version list, then enables the Update button if the server version is newer. The Update button
 * starts a second thread (BeginUpdate) that merges per-version instruction files into one
 * operation per file, downloads the files to a staging folder, backs up the current files, copies
 * the staged files over, verifies them, and either finishes or restores the backup. Worker threads
 * reach the controls only through Invoke-marshalling setters, and all steps share state through
 * instance fields and one log buffer. jxXml must run before DownloadPzwj, and DownloadPzwj before
 * BeginUpdate, because each fills fields the next one reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Net;
using System.Collections;
using System.Xml;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Diagnostics;
using System.Security;

namespace EvtaTra
{
    /// <summary>
    /// Keeps every piece of update state in instance fields shared by the UI thread and the two
    /// worker threads; the log in sb is flushed to updateLog.log when the form closes.
    /// </summary>
    public class FileUpdateForm : Form
    {
        /// <summary>
        /// 分别为三个临时存储文件的文件名
        /// </summary>
        const string tempFileName1 = "temp_ewji45ekd3fgjo32dffj1", tempFileName2 = "temp_d49dfjo54fd230dfh3d92", tempFileName3 = "temp_2qwr3t3h436fgr56yw67q";
        /// <summary>
        /// Resolved against Application.StartupPath; jxXml reads it, and BeginUpdate rewrites its
        /// nowVersion element after a verified update.
        /// </summary>
        const string xmlName = "UpdaterConfig.xml"; //配置文件的文件名
        /// <summary>
        /// Used both as the section name of every GetIni lookup in the language ini files and as
        /// the caption of the message boxes.
        /// </summary>
        const string SectionName = "EvtaTra"; //配置文件的配置节
        /// <summary>
        /// jxXml compares the language key of Language.ini with these two values exactly; any other
        /// value makes it return false, so the form never gets past loading.
        /// </summary>
        const string LANG_CHINESE = "Chinese"; //语言配置

        const string LANG_ENGLISH = "English"; //语言配置

        private IContainer components = null;
        private ProgressBar progressBar1;
        private Button view;
        private Label wjzdxlb;
        private Label yxz;
        private Label nowversion;
        private Label newversion;
        private Label yxzlb;
        private Label dqwjdx;
        private Label state;
        private GroupBox groupBox1;
        private Button update;

        /// <summary>
        /// GetIni wraps this call with a 500-character buffer and an empty default, so a missing
        /// key or missing ini file yields an empty string rather than an error.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Set by jxXml and later compared with Equals in BeginUpdate, so it must be non-null
        /// before an update runs.
        /// </summary>
        private string language = null; //语言设置
        /// <summary>
        /// All paths hang off the startup folder; jxXml points iniPath at either the Chinese or the
        /// English file, and every label text afterwards comes from that file.
        /// </summary>
        private string chsIniPath = Application.StartupPath + "\\Lang_ch.ini", //中文配置文件
                       engIniPath = Application.StartupPath + "\\Lang_en.ini", //英文配置文件
                       languagePath = Application.StartupPath + "\\Language.ini", //语言设置文件路径
                       iniPath = null;  //当前文件路径
        private XmlDocument xmldoc;    //配置文件xml

        /// <summary>
        /// Relative names already turned into an entry of list; BeginUpdate checks it so each file
        /// gets exactly one FileOperate even when several versions mention it.
        /// </summary>
        private ArrayList alt = new ArrayList();    //指令集中所有文件名称
        /// <summary>
        /// operate ends up as "update", "delete" or empty after getOpr merging, and fileRoute is a
        /// path relative to the startup folder.
        /// </summary>
        public class FileOperate   //fileOperate.xml文件中的文件项
        {
            public string operate = null, fileRoute = null;
        }
        private List<FileOperate> list = new List<FileOperate>();        //fileOperate.xml文件中的文件项集合
        /// <summary>
        /// backupFile fills this with files that did not exist before the update; RecoverFile then
        /// deletes them through DeleteAppFile, so a rollback also removes files the update added.
        /// </summary>
        ArrayList alFileNoExist = new ArrayList();  //备份时的所有不存在文件的名称
        /// <summary>
        /// userName and userPassword are set by jxXml from jiami.doubleJiem results and passed as
        /// credentials to every FtpWebRequest.
        /// </summary>
        string userName;   //FTP服务器用户名
        string userPassword;   //FTP服务器用户密码

        /// <summary>
        /// ftpFileAddr is the server URL, localFileAddr the staging path in the second temp folder,
        /// and FileName the relative name used for backup, verification and the MD5 lookup.
        /// </summary>
        public class FileAddr  //服务器地址、本地地址、文件名称
        {
            public string ftpFileAddr = null, localFileAddr = null, FileName = null;
        }
        /// <summary>
        /// Filled in BeginUpdate with only the files whose merged operation is "update"; downloads,
        /// backup and verification all walk this list.
        /// </summary>
        private List<FileAddr> listFile = new List<FileAddr>();       //所有下载文件的 服务器地址、本地地址、文件名称 集合

        /// <summary>
        /// Appended from the UI thread and both worker threads, and written to updateLog.log only
        /// in FormClosed, so nothing is logged if the process ends without closing the form.
        /// </summary>
        StringBuilder sb = new StringBuilder();             //日志记录

        string newVersionNumName = null;         //新版本文件的名称
        string newVersionInfoName = null;         //新版本信息文件的名称
        /// <summary>
        /// Version strings are compared as integers by dropping the first character and all dots,
        /// so a value such as "v1.2.3" becomes 123.
        /// </summary>
        string dqbbh = null;        //当前版本号
        /// <summary>
        /// Taken from the first line of the downloaded newVersionNumName file in DownloadPzwj and
        /// written back to UpdaterConfig.xml after a successful update.
        /// </summary>
        string zxbbh = null;        //最新版本号
        string ftpAddress = null;       //服务器地址
        /// <summary>
        /// Server folder under ftpAddress; every remote URL is built as ftpAddress + "//" +
        /// sharedFile + "//" + name.
        /// </summary>
        string sharedFile = null;       //服务器共享目录
        string allBbFile = null;         //所有版本文件的名称
        /// <summary>
        /// The first line of the allBbFile file, a comma-separated list of integer versions;
        /// BeginUpdate parses each entry with int.Parse and compares it with the current version.
        /// </summary>
        string allBb = null;         //有所的版本号
        /// <summary>
        /// Names an XML file of path elements, each holding a filename and an MD5 child;
        /// FileIsRight reloads it for every check.
        /// </summary>
        string MD5FileName = null;         //压缩包MD5文件名
        /// <summary>
        /// Prefix of the per-version instruction files, which are named pzwj + version + ".xml",
        /// for example pzwj + "102" + ".xml".
        /// </summary>
        string pzwj = null;                     //从压缩包文件名
        Thread th = null, td = null;        //两个线程，其中，th下载数据流线程，td下载压缩包线程
        /// <summary>
        /// Kept as fields so FormClosing can close the streams of a download in progress when the
        /// user stops the update.
        /// </summary>
        FileStream outputStream = null;     //写数据流
        Stream ftpStream = null;            //读数据流
        string mainProgramName = null;      //用于运行主程序的名称
        /// <summary>
        /// Sum of all update file sizes in bytes; LoadFileSucc uses it as the progress bar maximum,
        /// and BeginUpdate compares it with free disk space.
        /// </summary>
        long fileLength = 0;                //所有下载文件的总大小

        /// <summary>
        /// Each stays empty until the step that creates its folder sets it; FormClosing deletes
        /// only the folders whose path is not empty.
        /// </summary>
        string filepacketNameTemp1 = "", filepacketNameTemp2 = "", filepacketNameTemp3 = "";         //分别为三个临时存储文件的文件位置
        /// <summary>
        /// Holds the merged operation of the file currently being analysed in BeginUpdate.
        /// </summary>
        string czf = string.Empty;


        public FileUpdateForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 备份文件
        /// </summary>
        private void backupFile()
        {
            // The backup mirrors each file's relative path inside the third temp folder, so
            // RecoverFile can copy the whole tree back over the startup folder.
            filepacketNameTemp3 = Application.StartupPath + "\\" + tempFileName3;
            if (!Directory.Exists(filepacketNameTemp3))
                Directory.CreateDirectory(filepacketNameTemp3);
            //备份配置文件
            foreach (FileAddr fa in listFile)
            {
                // Files missing before the update are recorded rather than copied, so a rollback
                // deletes whatever the update created under those names.
                if (!File.Exists(Application.StartupPath + "\\" + fa.FileName))
                    alFileNoExist.Add(fa.FileName);
                if (File.Exists(Application.StartupPath + "\\" + fa.FileName))
                {
                    // For a nested name such as "bin\\a.dll", this creates the matching "bin"
                    // folder inside the backup folder, because File.Copy does not create missing
                    // folders.
                    if (fa.FileName.IndexOf("\\") > -1)
                        if (!Directory.Exists(filepacketNameTemp3 + "\\" + fa.FileName.Substring(0, fa.FileName.LastIndexOf("\\"))))
                            Directory.CreateDirectory(filepacketNameTemp3 + "\\" + fa.FileName.Substring(0, fa.FileName.LastIndexOf("\\")));
                    // Overwrite is enabled so a backup folder that survived an earlier run does
                    // not make the copy throw.
                    File.Copy(Application.StartupPath + "\\" + fa.FileName, filepacketNameTemp3 + "\\" + fa.FileName, true);
                }
            }
        }

        /// <summary>
        /// 开始更新
        /// </summary>
        public void BeginUpdate()
        {
            // Any exception from any step below ends the run in the final catch, which shows
            // state_lb3 and clears isUpdating.
            try
            {
                sb.Append("[msg]: Begin to update!\r\n");
                // While this flag is set, FormClosing asks for confirmation and then stops the
                // worker and removes the temp folders.
                isUpdating = true;
                XmlDocument xd;
                // dq and zx are computed next from the current and latest version strings:
                // "v1.0.1" gives 101 and "v1.0.4" gives 104, so only instruction files for
                // versions 102 to 104 matter.
                XmlNodeList xnl;
                //第一步、分析该下载哪个版本的指令集 
                int dq = Convert.ToInt32(dqbbh.Substring(1).Replace(".", "")), zx = Convert.ToInt32(zxbbh.Substring(1).Replace(".", ""));
                sb.Append("[msg]: Analyse the version number successfully!\r\n");
                setState(GetIni(SectionName, "state_lb5", iniPath));
                //分析指令集文件路径(给List集合添加节点)
                string[] arrBb = allBb.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // True while the file under analysis has not yet been merged; it stays true only
                // if no entry of alt matches.
                bool pdcz;
                int cs = 0;     //当前文件连续失败的次数，失败3次则放弃更新
                sb.Append("[msg]: Begin to download 'fileOperate.xml'!\r\n");
                //循环下载所有有用的指令集文件
                for (int i = 0; i < arrBb.Length; i++)
                {
                    // Only versions newer than dq are fetched. A failed download retries the same
                    // entry by stepping i back, a success resets the failure count, and a third
                    // failure in a row throws. Example: allBb "101,102,103" with dq = 101 fetches
                    // the files for 102 and 103.
                    if (int.Parse(arrBb[i]) > dq)
                        if (download(filepacketNameTemp1 + "\\" + pzwj + arrBb[i] + ".xml", ftpAddress + "//" + sharedFile + "//" + pzwj + arrBb[i] + ".xml"))
                            cs = 0;
                        else if (++cs == 3)
                            throw new IOException("Download '" + pzwj + arrBb[i] + ".xml' failed!");
                        else
                            i--;
                }
                sb.Append("[msg]: Download 'fileOperate.xml' successfully!\r\n");
                setState(GetIni(SectionName, "state_lb10", iniPath));
                sb.Append("[msg]: Begin to analyse the best path successfully!\r\n");
                //分析指令集操作                        
                for (int i = dq + 1; i <= zx; i++)
                {
                    // Every integer from dq+1 to zx is tried and missing files are skipped, so the
                    // version list may be sparse, for example 102 and 105 with nothing in between.
                    if (File.Exists(filepacketNameTemp1 + "\\" + pzwj + i + ".xml"))
                    {
                        xd = new XmlDocument();
                        xd.Load(filepacketNameTemp1 + "\\" + pzwj + i + ".xml");
                        // path elements whose name attribute is "file" are handled here; those
                        // marked "folder" are applied only after the copied files pass
                        // verification.
                        xnl = xd.GetElementsByTagName("path");
                        for (int j = 0; j < xnl.Count; j++)
                            if (((XmlElement)xnl[j]).GetAttribute("name").Equals("file"))
                            {
                                pdcz = true;
                                string filename = xnl[j]["file"].InnerText;
                                // Names that resolve outside the startup folder are logged and get
                                // no operation, so they are neither downloaded nor deleted.
                                if (!IsUnderFolder(Application.StartupPath, filename))
                                {
                                    sb.Append("[msg]: Skip invalid path '" + filename + "'!\r\n");
                                    continue;
                                }
                                //判断ArrayList集合中是否包含此文件
                                for (int k = 0; k < alt.Count; k++)
                                    if (alt[k].ToString().Equals(filename))
                                    {
                                        pdcz = false;
                                        break;
                                    }
                                //循环遍历接下来的对此文件的所有的操作，包含删除
                                if (pdcz)
                                {
                                    // The earliest version that mentions a file supplies the start
                                    // value, and each later version that mentions it folds its
                                    // operation in through getOpr. Example: "update" in 102 and
                                    // "delete" in 104 yields "delete", so the file is never
                                    // downloaded.
                                    czf = xnl[j]["operate"].InnerText;
                                    for (int k = i + 1; k <= zx; k++)
                                    {
                                        if (File.Exists(filepacketNameTemp1 + "\\" + pzwj + k + ".xml"))
                                        {
                                            XmlDocument xd2 = new XmlDocument();
                                            xd2.Load(filepacketNameTemp1 + "\\" + pzwj + k + ".xml");
                                            XmlNodeList xnl2 = xd2.GetElementsByTagName("path");
                                            for (int l = 0; l < xnl2.Count; l++)
                                                if (((XmlElement)xnl2[l]).GetAttribute("name").Equals("file"))
                                                    if (filename.Equals(xnl2[l]["file"].InnerText))
                                                    {
                                                        // Only the first matching entry in each later
                                                        // document counts, and adding the file to alt
                                                        // afterwards keeps later outer iterations from
                                                        // merging it again.
                                                        czf = getOpr(czf, xnl2[l]["operate"].InnerText);
                                                        break;
                                                    }
                                        }
                                    }
                                    alt.Add(xnl[j]["file"].InnerText);
                                    //将没有重复的集合添加到List容器
                                    list.Add(new FileOperate { fileRoute = filename, operate = czf });
                                }
                            }
                    }
                }
                sb.Append("[msg]: Analyse the best path successfully!\r\n");
                Thread.Sleep(1000);
                setState(GetIni(SectionName, "state_lb11", iniPath));
                //2、根据该指令集文件路径加载并分析相应指令集文件,将添加和修改选项添加到下载中去
                sb.Append("[msg]: Begin to get the file downloadpath!\r\n");
                // Only merged "update" entries are downloaded. For example, "bin\\a.dll" maps to
                // ftpAddress//sharedFile//content//bin\\a.dll on the server and to the second temp
                // folder plus "bin\\a.dll" locally.
                for (int i = 0; i < list.Count; i++)
                    if (list[i].operate.Equals("update"))
                    {
                        FileAddr fa = new FileAddr
                        {
                            ftpFileAddr = ftpAddress + "//" + sharedFile + "//" + "content//" + list[i].fileRoute,
                            localFileAddr = filepacketNameTemp2 + "\\" + list[i].fileRoute,
                            FileName = list[i].fileRoute
                        };
                        listFile.Add(fa);
                    }
                sb.Append("[msg]: Get the file downloadpath successfully!\r\n");
                Thread.Sleep(1000);
                setState(GetIni(SectionName, "state_lb12", iniPath));                
                //获取文件总的大小，设置进度条
                long dqls = 0, xzls = 0;
                sb.Append("[msg]: Begin to get the file total size!\r\n");
                // A size of -1 means the query failed; the same file is retried and the third
                // failure in a row throws. cs is 0 here because the previous loop only advances
                // after a success.
                for (int i = 0; i < listFile.Count; i++)
                {
                    xzls = getFileLength(listFile[i].ftpFileAddr);
                    if (xzls != -1)
                    {
                        fileLength += xzls;
                        cs = 0;
                    }
                    else if (++cs == 3)
                        throw new IOException("Get the size of '" + listFile[i].FileName + "' failed!");
                    else
                        i--;
                }
                sb.Append("[msg]: Get the file total size successfully!\r\n");
                setState(GetIni(SectionName, "state_lb13", iniPath));
                // The drive root is the first segment of the startup path, for example "D:" from
                // "D:\\App". GetFreeSpace returns 0 when the query fails, so this check passes
                // then only if the total size is also 0.
                if (GetFreeSpace(Application.StartupPath.Split('\\')[0]) >= fileLength)
                {
                    string str1 = GetIni(SectionName, "totalSize_lb2", iniPath) + getWjdx(fileLength);
                    string str2 = GetIni(SectionName, "loadCount_lb2", iniPath) + 0 + "/" + listFile.Count;
                    SetFileLenAndCount(str1, str2);
                    setState(GetIni(SectionName, "state_lb14", iniPath));
                    sb.Append("[msg]: Begin to download files!\r\n");
                    // Here cs counts the attempts for the current file. It is incremented before
                    // each attempt and reset only after an MD5-verified download, so the fourth
                    // attempt on one file throws.
                    for (int i = 0; i < listFile.Count; i++)
                    {
                        //此处 cs 为当前文件已下载的次数，每个文件最多下载3次
                        if (++cs > 3)
                            throw new IOException("Download '" + listFile[i].FileName + "' failed!");
                        setFileSize(GetIni(SectionName, "fileSize_lb2", iniPath));
                        // The size is queried again per file to show it in the label and to
                        // advance the progress total; a failed query retries the same file without
                        // resetting cs.
                        long wjdx = getFileLength(listFile[i].ftpFileAddr);
                        if (wjdx != -1)
                        {
                            setFileSize(GetIni(SectionName, "fileSize_lb3", iniPath) + getWjdx(wjdx));
                            //3、根据分析所有的FileAddrg集合，下载相应的文件到本地
                            if (download(listFile[i].localFileAddr, listFile[i].ftpFileAddr))
                            {
                                sb.Append("[msg]: Begin to download '" + listFile[i].localFileAddr + "'.!\r\n");
                                // The staged copy is checked against the MD5 list. On a mismatch
                                // it is deleted, so the next attempt downloads the whole file
                                // instead of appending to bad data.
                                if (FileIsRight(filepacketNameTemp2 + "\\" + listFile[i].FileName, listFile[i].FileName))
                                {
                                    cs = 0;
                                    dqls += wjdx;
                                    LoadFileSucc(dqls, getWjdx(dqls), GetIni(SectionName, "loadCount_lb2", iniPath) + (i + 1) + "/" + listFile.Count);
                                    sb.Append("[msg]: Download '" + listFile[i].localFileAddr + "' successfully!\r\n");
                                }
                                else
                                {
                                    //如果文件不完整，则删除
                                    if (File.Exists(listFile[i].localFileAddr))
                                        File.Delete(listFile[i].localFileAddr);
                                    sb.Append("[msg]:(2) Download  '" + listFile[i].localFileAddr + "' failed,begin to download again!\r\n");
                                    i--;
                                }
                            }
                            else
                            {
                                sb.Append("[msg]:(1) Download  '" + listFile[i].localFileAddr + "' failed,begin to download again!\r\n");
                                i--;
                            }
                        }
                        else i--;
                    }
                    sb.Append("[msg]: All files are downloaded successfully,next is going to update!\r\n");
                    setFileSize(GetIni(SectionName, "fileSize_lb1", iniPath));
                    setState(GetIni(SectionName, "state_lb15", iniPath));

                    //下载完成后，先进行备份文件                
                    sb.Append("[msg]: Begin to backup the files!\r\n");
                    // The backup runs only after every staged file has passed its MD5 check, so
                    // the application folder is untouched until all downloads are complete.
                    backupFile();
                    sb.Append("[msg]: Backup the files successfuly!\r\n");
                    sb.Append("[msg]: Begin to copy the files!\r\n");
                    //然后拷贝文件
                    if (!CopyFolder(filepacketNameTemp2 + "\\", Application.StartupPath + "\\"))
                    {
                        setState(GetIni(SectionName, "state_lb18", iniPath));
                        sb.Append("[msg]: Copy files error!\r\n");
                        sb.Append("[msg]: Begin to recover files!\r\n");
                        //如果拷贝文件失败，则表明更新失败，恢复
                        RecoverFile();
                        sb.Append("[msg]: Recover files successfully!\r\n");
                        sb.Append("[msg]: Update failed!\r\n");
                        isUpdating = false;
                    }
                    else
                    {
                        sb.Append("[msg]: Copy the files successfully!\r\n");
                        sb.Append("[msg]: Begin to check the files...\r\n");
                        //再进行数据是否正确                    
                        if (FilesIsRight())
                        {
                            sb.Append("[msg]: The files correctly!\r\n");
                            // Deletions run only after verification succeeds, and their paths
                            // already passed IsUnderFolder during analysis; entries whose merged
                            // operation is empty are neither downloaded nor deleted.
                            sb.Append("[msg]: Begin to delete the files!\r\n");
                            //删除指令集文件中需要删除的文件
                            for (int i = 0; i < list.Count; i++)
                                if (list[i].operate.Equals("delete"))
                                    if (File.Exists(Application.StartupPath + "\\" + list[i].fileRoute))
                                        File.Delete(Application.StartupPath + "\\" + list[i].fileRoute);
                            sb.Append("[msg]: Delete the files successfully!\r\n");
                            sb.Append("[msg]: Begin to update the folders!\r\n");
                            //添加或移除文件夹
                            for (int i = dq + 1; i <= zx; i++)
                            {
                                // Folder entries are not merged like files; each version's entries
                                // are applied in version order, so a later create or delete acts
                                // after an earlier one.
                                if (File.Exists(filepacketNameTemp1 + "\\" + pzwj + i + ".xml"))
                                {
                                    xd = new XmlDocument();
                                    xd.Load(filepacketNameTemp1 + "\\" + pzwj + i + ".xml");
                                    xnl = xd.GetElementsByTagName("path");
                                    for (int j = 0; j < xnl.Count; j++)
                                        if (((XmlElement)xnl[j]).GetAttribute("name").Equals("folder"))
                                        {
                                            string filename = xnl[j]["file"].InnerText;
                                            string operate = xnl[j]["operate"].InnerText;
                                            // An empty folder name skips the path check because
                                            // IsUnderFolder would reject it. For "update" it names
                                            // the startup folder itself, which already exists; for
                                            // "delete" it is filtered out below, so the startup
                                            // folder is never removed.
                                            if (!filename.Equals("") && !IsUnderFolder(Application.StartupPath, filename))
                                            {
                                                sb.Append("[msg]: Skip invalid path '" + filename + "'!\r\n");
                                                continue;
                                            }
                                            if (operate.Equals("update"))
                                            {
                                                if (!Directory.Exists(Application.StartupPath + "\\" + filename))
                                                    Directory.CreateDirectory(Application.StartupPath + "\\" + filename);
                                            }
                                            else if (operate.Equals("delete"))
                                            {
                                                if (!filename.Equals(""))
                                                    DeleteFolder(Application.StartupPath + "\\" + filename);
                                            }
                                        }
                                }
                            }
                            sb.Append("[msg]: Update the folders successfully!\r\n");
                            //改变配置文件中的当前项目版本
                            try
                            {
                                sb.Append("[msg]: Begin to update 'UpdaterConfig.xml'!\r\n");
                                XmlDocument xdd = new XmlDocument();
                                xdd.Load(Application.StartupPath + "\\" + xmlName);
                                // Only the first nowVersion element is replaced, so the next run
                                // compares the server version against the one just installed.
                                xdd.GetElementsByTagName("nowVersion")[0].InnerText = zxbbh;
                                xdd.Save(Application.StartupPath + "\\" + xmlName);
                                sb.Append("[msg]: Update 'UpdaterConfig.xml' successfully!\r\n");
                                sb.Append("[msg]: Update successfully!\r\n");
                            }
                            catch
                            {
                                sb.Append("[msg]: Update 'UpdaterConfig.xml' failed!\r\n");
                                MessageBox.Show("Possible cause of the system error:\r\n1.Can not find UpdaterConfig.xml\r\n2.Content error in UpdaterConfig.xml", "Error", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            }
                            // Both branches end the run the same way; they differ only in fixed
                            // display strings, while the missing-program message still comes from
                            // the ini file.
                            if (language.Equals(LANG_CHINESE))
                            {
                                updateDqbbh("当前系统版本：" + zxbbh);
                                setState("状态：更新完成");
                                isUpdating = false;
                                // On Yes, the main program starts if it exists. CloseForm then
                                // marshals Close to the UI thread; with isUpdating already false,
                                // FormClosing only removes the temp folders.
                                DialogResult ds = MessageBox.Show("更新完成,是否运行HCP Works2？", SectionName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                                if (ds == DialogResult.Yes)
                                    if (File.Exists(Application.StartupPath + "\\" + mainProgramName))
                                    {
                                        Process process = new Process();
                                        ProcessStartInfo startInfo = new ProcessStartInfo();
                                        startInfo.FileName = Application.StartupPath + "\\" + mainProgramName;
                                        startInfo.WindowStyle = ProcessWindowStyle.Normal;
                                        // With shell execution off, FileName is started directly
                                        // as an executable rather than opened through file
                                        // associations.
                                        startInfo.UseShellExecute = false;
                                        process.StartInfo = startInfo;
                                        process.Start();
                                        CloseForm();
                                        Application.Exit();
                                    }
                                    else
                                        MessageBox.Show(GetIni(SectionName, "msg_lb2", iniPath) + mainProgramName, SectionName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            }
                            else
                            {
                                updateDqbbh("The current system version:" + zxbbh);
                                setState("State: Updates completed!");
                                isUpdating = false;
                                DialogResult ds = MessageBox.Show("Updates completed. Do you want to run ZENTANIX Works2?", SectionName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                                if (ds == DialogResult.Yes)
                                    if (File.Exists(Application.StartupPath + "\\" + mainProgramName))
                                    {
                                        Process process = new Process();
                                        ProcessStartInfo startInfo = new ProcessStartInfo();
                                        startInfo.FileName = Application.StartupPath + "\\" + mainProgramName;
                                        startInfo.WindowStyle = ProcessWindowStyle.Normal;
                                        startInfo.UseShellExecute = false;
                                        process.StartInfo = startInfo;
                                        process.Start();
                                        CloseForm();
                                        Application.Exit();
                                    }
                                    else
                                        MessageBox.Show(GetIni(SectionName, "msg_lb2", iniPath) + mainProgramName, SectionName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            }

                        }
                        else
                        {
                            // A failed verification rolls back the same way as a failed copy: the
                            // backup is copied back, then files that did not exist before are
                            // deleted.
                            setState(GetIni(SectionName, "state_lb18", iniPath));
                            sb.Append("[msg]: The files are not right!\r\n");
                            sb.Append("[msg]: Begin to recover files!\r\n");
                            //如果文件不正确，则还原
                            RecoverFile();
                            sb.Append("[msg]: Recover files successfully!\r\n");
                            isUpdating = false;
                            sb.Append("[msg]: Update failed!\r\n");
                        }
                    }
                }
                else
                {
                    // Not enough free space stops the run before any download starts and disables
                    // the Update button.
                    setState(GetIni(SectionName, "state_lb17", iniPath));
                    sb.Append("[msg]: Insufficient disk capacity!\r\n");
                    SetUpdateBut(false);
                }
            }
            catch (Exception)
            {
                // Reached from any step above, including the three-failure throws in the retry
                // loops.
                setState(GetIni(SectionName, "state_lb3", iniPath));
                sb.Append("[msg]: update error!\r\n");
                isUpdating = false;
            }
        }

        /// <summary>
        /// 判断相对路径是否位于指定文件夹之内
        /// </summary>
        private static bool IsUnderFolder(string baseFolder, string relativePath)
        {
            // The base folder gets exactly one trailing backslash before both paths are
            // normalised. The result must be strictly longer than the root and start with it,
            // ignoring case. Example: base "C:\\App" accepts "bin\\a.dll" but rejects "..\\x.dll",
            // which resolves to "C:\\x.dll". Any exception from GetFullPath counts as outside.
            try
            {
                string root = Path.GetFullPath(baseFolder.TrimEnd('\\') + "\\");
                string full = Path.GetFullPath(root + relativePath);
                return full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private delegate void CloseFormD();
        private void CloseForm()
        {
            // Re-invokes itself on the UI thread when called from a worker thread, because Close
            // must run on the thread that owns the form.
            if (this.InvokeRequired)
            {
                CloseFormD d = new CloseFormD(CloseForm);
                this.Invoke(d);
            }
            else
            {
                this.Close();
            }
        }

        /// <summary>
        /// 复制文件夹及内层文件，只可拷贝同名文件
        /// </summary>
        /// <param name="from">拷贝在哪个文件夹</param>
        /// <param name="to">要拷贝到的文件夹</param>
        private bool CopyFolder(string from, string to)
        {
            try
            {

                // Both arguments must end with a backslash because names are appended directly.
                // Subfolders are copied recursively before the files at each level, with
                // overwrite, and the first exception aborts the whole copy with false, leaving the
                // files copied so far in place.
                if (!Directory.Exists(to))
                    Directory.CreateDirectory(to);
                foreach (string fromChild in Directory.GetDirectories(from))
                    CopyFolder(fromChild + "\\", to + Path.GetFileName(fromChild) + "\\");
                foreach (string from2 in Directory.GetFiles(from))
                    File.Copy(from2, to + Path.GetFileName(from2), true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 删除那些更新后需要删除的文件
        /// </summary>
        private void DeleteAppFile()
        {
            try
            {
                // One try surrounds the whole loop, so the first failed delete stops the remaining
                // deletes, and the error is ignored.
                foreach (string str in alFileNoExist)
                    if (File.Exists(Application.StartupPath + "\\" + str))
                        File.Delete(Application.StartupPath + "\\" + str);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 文件下载更新完成后，删除文件夹
        /// </summary>
        private void DeleteFolder(string strPath)
        {
            try
            {
                // Deletes the folder and everything under it if it exists; an error is only
                // logged, so callers continue with the remaining folders.
                DirectoryInfo dir = new DirectoryInfo(strPath);
                if (dir.Exists)
                    dir.Delete(true);
            }
            catch
            {
                sb.Append("[msg]: Delete " + strPath + " error!\r\n");
            }
        }

        /// <summary>
        /// 释放窗体
        /// </summary>
        /// <param name="disposing">释放窗体标记</param>
        protected override void Dispose(bool disposing)
        {
            // Releases the designer component container before the base class disposes the form's
            // controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 从ftp服务器中文件,适用于单个文件的下载
        /// </summary>
        /// <param name="adss">本地地址</param>
        /// <param name="ftpadss">文件服务器地址</param>
        public bool download(string adss, string ftpadss)
        {
            try
            {
                // "//" in the local path is normalised to a backslash, and the text up to the last
                // backslash is the parent folder, which is created if missing.
                adss = adss.Replace("//", "\\");
                int index = adss.LastIndexOf("\\");
                string sj = adss.Substring(0, index);
                if (!Directory.Exists(sj))
                {
                    Directory.CreateDirectory(sj);
                }
                FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(new Uri(ftpadss));
                ftpRequest.Credentials = new NetworkCredential(userName, userPassword);
                ftpRequest.Method = WebRequestMethods.Ftp.DownloadFile;
                // A timeout of -1 means the request waits indefinitely for the server.
                ftpRequest.Timeout = -1;
                // If the local file already exists, the request starts at its length and new data
                // is appended, which lets a retry resume a partial transfer.
                if (File.Exists(adss))
                {
                    ftpRequest.ContentOffset = new FileInfo(adss).Length;
                    outputStream = new FileStream(adss, FileMode.Append, FileAccess.Write);
                }
                else
                {
                    outputStream = new FileStream(adss, FileMode.Create);
                }
                FtpWebResponse response = (FtpWebResponse)ftpRequest.GetResponse();
                ftpStream = response.GetResponseStream();
                // The response is copied in 1 KB chunks until Read returns 0, which marks the end
                // of the stream.
                int bufferSize = 1024;
                byte[] buffer = new byte[bufferSize];
                int readCount = ftpStream.Read(buffer, 0, bufferSize);
                while (readCount > 0)
                {
                    outputStream.Write(buffer, 0, readCount);
                    readCount = ftpStream.Read(buffer, 0, bufferSize);
                }
                outputStream.Close();
                ftpStream.Close();
                response.Close();
                return true;
            }
            catch (Exception)
            {
                // Any failure returns false and leaves whatever was written on disk, so the next
                // call for the same path resumes from that length.
                if (outputStream != null)
                    outputStream.Close();
                if (ftpStream != null)
                    ftpStream.Close();
                return false;
            }
        }

        /// <summary>
        /// 下载需要的文件
        /// </summary>
        private void DownloadPzwj()
        {
            try
            {
                // Runs on the td thread, so every label change goes through setState and the
                // button setters.
                setState(GetIni(SectionName, "state_lb4", iniPath));
                sb.Append("[msg]: Try to connect server!\r\n");
                // The server is probed first; if the probe fails, nothing is downloaded and
                // state_lb9 is shown.
                if (pingSuccess())
                {
                    sb.Append("[msg]: Server connection success!\r\n");
                    filepacketNameTemp1 = Application.StartupPath + "\\" + tempFileName1;
                    if (!Directory.Exists(filepacketNameTemp1))
                        Directory.CreateDirectory(filepacketNameTemp1);
                    setState(GetIni(SectionName, "state_lb5", iniPath));
                    sb.Append("[msg]: Begin to download the configuration files!\r\n");
                    //下载配置文件pzwj                    
                    if (download(filepacketNameTemp1 + "\\" + MD5FileName, ftpAddress + "//" + sharedFile + "//" + MD5FileName))
                    {
                        //下载版本文件
                        if (download(filepacketNameTemp1 + "\\" + newVersionNumName, ftpAddress + "//" + sharedFile + "//" + newVersionNumName))
                        {
                            //下载版本信息
                            if (download(filepacketNameTemp1 + "\\" + newVersionInfoName, ftpAddress + "//" + sharedFile + "//" + newVersionInfoName))
                            {
                                //下载所有版本信息
                                if (download(filepacketNameTemp1 + "\\" + allBbFile, ftpAddress + "//" + sharedFile + "//" + allBbFile))
                                {
                                    sb.Append("[msg]: Success to download the configuration files!\r\n");
                                    try
                                    {
                                        sb.Append("[msg]: Begin to analyse the version number!\r\n");
                                        StreamReader streamReader;
                                        string strLine;
                                        // Only the first line of each downloaded file is read; an
                                        // empty file leaves allBb or zxbbh unchanged.
                                        using (streamReader = File.OpenText(filepacketNameTemp1 + "\\" + allBbFile))
                                        {
                                            strLine = streamReader.ReadLine();
                                            if (strLine != null)
                                                allBb = strLine;
                                        }
                                        using (streamReader = File.OpenText(filepacketNameTemp1 + "\\" + newVersionNumName))
                                        {
                                            strLine = streamReader.ReadLine();
                                            if (strLine != null)
                                            {
                                                updateZxbbh(GetIni(SectionName, "newVer_lb2", iniPath) + strLine);
                                                zxbbh = strLine;
                                            }
                                        }
                                        // Uses the same integer encoding as BeginUpdate, for
                                        // example "v1.0.4" gives 104 and "v1.0.1" gives 101; only
                                        // a strictly newer version enables the Update and View
                                        // buttons.
                                        if (int.Parse(zxbbh.Substring(1).Replace(".", "")) > int.Parse(dqbbh.Substring(1).Replace(".", "")))
                                        {
                                            setState(GetIni(SectionName, "state_lb6", iniPath));
                                            SetUpdateBut(true);
                                            SetChakanBut(true);
                                        }
                                        else
                                        {
                                            SetUpdateBut(false);
                                            SetChakanBut(false);
                                            setState(GetIni(SectionName, "state_lb7", iniPath));
                                        }
                                        sb.Append("[msg]: Analyse the version number successfully!\r\n");
                                    }
                                    catch
                                    {
                                        setState(GetIni(SectionName, "state_lb3", iniPath));
                                        sb.Append("[msg]: Analyse the version number error!\r\n");
                                    }
                                    // Returning here skips the download-failure message below,
                                    // which runs only when one of the four downloads failed.
                                    return;
                                }
                            }
                        }
                    }

                    setState(GetIni(SectionName, "state_lb8", iniPath));
                    sb.Append("[msg]: Fail to download the configuration files!\r\n");
                }
                else
                {
                    setState(GetIni(SectionName, "state_lb9", iniPath));
                    sb.Append("[msg]: Server connection failed!\r\n");
                }
            }
            catch
            {
                setState(GetIni(SectionName, "state_lb3", iniPath));
                sb.Append("[msg]: Download the configuration file error!\r\n");
            }
        }

        /// <summary>
        /// 验证下载后的文件是否正确
        /// </summary>
        /// <param name="addFile">本地文件路径</param>
        /// <param name="strFile">MD5文件中的文件名</param>
        private bool FileIsRight(string addFile, string strFile)
        {
            // The path is normalised, the local MD5 is computed, and the MD5 list downloaded to
            // the first temp folder is reloaded. The first path entry whose filename matches
            // decides the result, and a name missing from the list counts as wrong. getMD5Hash
            // returns an empty string on read errors, so an unreadable file never matches.
            addFile = addFile.Replace("//", "\\");
            string localMD5 = getMD5Hash(addFile);
            XmlDocument xd = new XmlDocument();
            xd.Load(filepacketNameTemp1 + "\\" + MD5FileName);
            XmlNodeList xnl = xd.GetElementsByTagName("path");
            for (int i = 0; i < xnl.Count; i++)
                if (xnl[i]["filename"].InnerText == strFile)
                    return xnl[i]["MD5"].InnerText == localMD5;
            return false;
        }
        /// <summary>
        /// Re-checks every file in listFile at its installed location; the first mismatch or any
        /// exception gives false, and an empty list gives true.
        /// </summary>
        private bool FilesIsRight()
        {
            try
            {
                foreach (FileAddr fa in listFile)
                {
                    if (!FileIsRight(Application.StartupPath + "\\" + fa.FileName, fa.FileName))
                        return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 结束程序写日志文件
        /// </summary>
        private void FileUpdateForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Adds the end time and appends the whole log to updateLog.log, creating the file on
            // first use; a write error is ignored.
            try
            {
                sb.Append("Terminal time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n");
                //写系统错误日志
                FileStream fs;
                string logUrl = Application.StartupPath + "\\updateLog.log";
                if (File.Exists(logUrl))
                    fs = new FileStream(logUrl, FileMode.Append, FileAccess.Write);
                else
                    fs = new FileStream(logUrl, FileMode.Create, FileAccess.Write);
                StreamWriter m_streamWriter = new StreamWriter(fs);
                m_streamWriter.WriteLine(sb.ToString());
                m_streamWriter.Close();
                fs.Close();
            }
            catch
            {

            }
        }

        /// <summary>
        /// 关闭窗口
        /// </summary>
        private void FileUpdateForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // During an update, the user is asked whether to stop. Yes closes the streams,
                // aborts the update thread and removes all temp folders; No cancels the close.
                // Outside an update, only the temp folders are removed.
                if (isUpdating)
                {
                    DialogResult ds = MessageBox.Show(GetIni(SectionName, "msg_lb4", iniPath), SectionName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (ds == DialogResult.Yes)
                    {
                        if (outputStream != null)
                            outputStream.Close();
                        if (ftpStream != null)
                            ftpStream.Close();
                        if (th.IsAlive)
                            th.Abort();
                        if (outputStream != null)
                            outputStream.Close();
                        if (ftpStream != null)
                            ftpStream.Close();
                        if (!filepacketNameTemp1.Equals(""))
                            DeleteFolder(filepacketNameTemp1);
                        if (!filepacketNameTemp2.Equals(""))
                            DeleteFolder(filepacketNameTemp2);
                        if (!filepacketNameTemp3.Equals(""))
                            DeleteFolder(filepacketNameTemp3);
                    }
                    else
                    {
                        e.Cancel = true;
                    }
                }
                else
                {
                    if (!filepacketNameTemp1.Equals(""))
                        DeleteFolder(filepacketNameTemp1);
                    if (!filepacketNameTemp2.Equals(""))
                        DeleteFolder(filepacketNameTemp2);
                    if (!filepacketNameTemp3.Equals(""))
                        DeleteFolder(filepacketNameTemp3);
                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// 窗体加载
        /// </summary>
        private void FileUpdateForm_Load(object sender, EventArgs e)
        {
            try
            {
                // Order matters here: system info is logged, temp folders left by an earlier run
                // are removed, the configuration is parsed, and only then are the labels filled
                // and the download thread started.
                sb.Append("Begin time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n");
                GetOS();
                sb.Append("[msg]: Begin to delete temp folders!\r\n");
                DeleteFolder(Application.StartupPath + "\\" + tempFileName1);
                DeleteFolder(Application.StartupPath + "\\" + tempFileName2);
                DeleteFolder(Application.StartupPath + "\\" + tempFileName3);
                sb.Append("[msg]: Begin to parse 'UpdaterConfig.xml'!\r\n");
                if (jxXml())
                {
                    sb.Append("[msg]: Parse 'UpdaterConfig.xml' successfully.\r\n");
                    text_load();
                    sb.Append("[msg]: Interface initialization success.\r\n");
                    //开启新线程，下载下载配置文件
                    td = new Thread(new ThreadStart(DownloadPzwj));
                    td.IsBackground = true;
                    td.Start();
                }
                else
                {
                    // When parsing fails, iniPath may still be null, in which case
                    // GetPrivateProfileString reads from its default location.
                    state.Text = GetIni(SectionName, "state_lb2", iniPath);
                    sb.Append("[msg]: Parse 'UpdaterConfig.xml' error!\r\n");
                }
            }
            catch
            {
                state.Text = "STATE:SYSTEM ERROR!";
            }
        }

        private delegate void TwoStrings(string str1, string str2);
        /// <param name="str1">文件总大小</param>
        /// <param name="str2">已下载文件个数</param>
        public void SetFileLenAndCount(string str1, string str2)
        {
            // Marshals to the UI thread when needed, then shows the total size text and the
            // downloaded-count text.
            if (this.InvokeRequired)
            {
                TwoStrings d = new TwoStrings(SetFileLenAndCount);
                this.Invoke(d, new object[] { str1, str2 });
            }
            else
            {
                wjzdxlb.Text = str1;
                yxz.Text = str2;
            }
        }

        /// <summary>
        /// 获取制定FTP文件的长度
        /// </summary>
        /// <param name="filename">FTP文件地址</param>
        public long getFileLength(string filename)
        {
            // Sends the FTP SIZE command and returns the reported length; any failure returns -1,
            // which the callers in BeginUpdate treat as a retry.
            FtpWebRequest reqFTP = null;
            try
            {
                reqFTP = (FtpWebRequest)FtpWebRequest.Create(new Uri(filename));
                reqFTP.Credentials = new NetworkCredential(userName, userPassword);
                reqFTP.UseBinary = true;
                reqFTP.Method = WebRequestMethods.Ftp.GetFileSize;
                FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse();
                long size = response.ContentLength;
                response.Close();
                return size;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// 获取当前分区剩余空间
        /// </summary>
        /// <param name="driveDirectoryName">分区的文件夹名称</param>
        private static long GetFreeSpace(string driveDirectoryName)
        {
            // Returns 0 when the drive cannot be queried, so the free-space check fails for any
            // non-empty update.
            long freeSpace = 0;
            try
            {
                DriveInfo driveInfo = new DriveInfo(driveDirectoryName);
                freeSpace = driveInfo.AvailableFreeSpace;
            }
            catch
            {
            }
            return freeSpace;
        }

        /// <summary>
        /// 从配置文件中获取文本框的文本内容
        /// </summary>
        /// <param name="Section">节</param>
        /// <param name="Key">键</param>
        /// <param name="pathcs">配置文件路径</param>
        public string GetIni(string Section, string Key, string pathcs)
        {
            // The result is truncated to the buffer size and is an empty string when the section
            // or key is missing.
            StringBuilder temp = new StringBuilder(500);
            GetPrivateProfileString(Section, Key, "", temp, 500, pathcs);
            return temp.ToString();
        }

        /// <summary>
        /// 获取文件的MD5值
        /// </summary>
        private string getMD5Hash(string pathName)
        {
            // The file is opened with ReadWrite sharing so it can be read while another handle
            // holds it. The hash becomes uppercase hex without separators: BitConverter gives
            // "AB-CD-…", which becomes "ABCD…". Any error returns an empty string.
            string strResult = string.Empty;
            FileStream fileStream = null;
            MD5CryptoServiceProvider MD5Csp = new MD5CryptoServiceProvider();
            try
            {
                fileStream = new FileStream(pathName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                byte[] byteArray = MD5Csp.ComputeHash(fileStream);
                fileStream.Close();
                strResult = BitConverter.ToString(byteArray).Replace("-", "");
            }
            catch
            {
            }
            return strResult;
        }

        /// <summary>
        /// 类别
        /// </summary>
        public string getOpr(string fir, string sec)
        {
            // Merges two consecutive operations on one file. When the first is "update" or
            // "delete", the result is the second if it is "update" or "delete", otherwise empty;
            // any other first value gives empty. So an empty result stays empty through later
            // merges. Example: ("update", "delete") gives "delete", and ("", "update") gives "".
            try
            {
                if (fir.Equals("update"))
                {
                    if (sec.Equals("update"))
                        return "update";
                    else if (sec.Equals("delete"))
                        return "delete";
                    else return string.Empty;
                }
                else if (fir.Equals("delete"))
                { if (sec.Equals("update")) return "update"; else if (sec.Equals("delete")) return "delete"; else return string.Empty; }
                else return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 获取系统版本
        /// </summary>
        private void GetOS()
        {
            try
            {
                #region 系统位数
                // Reads Windows version values from HKLM; a missing key or value throws, so the
                // lines already appended stay and the error line is added after them.
                RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows NT\\CurrentVersion");
                sb.Append("SystemName: " + key.GetValue("ProductName").ToString() + "\r\n");
                sb.Append("BuildLabEx: " + key.GetValue("BuildLabEx").ToString() + "\r\n");
                sb.Append("CurrentBuildNumber: " + key.GetValue("CurrentBuildNumber").ToString() + "\r\n");
                sb.Append("CurrentVersion: " + key.GetValue("CurrentVersion").ToString() + "\r\n");
                if (Environment.Is64BitOperatingSystem)
                    sb.Append("Bit: 64Bit\r\n");
                else
                    sb.Append("Bit: 32Bit\r\n");
                #endregion
            }
            catch
            {
                sb.Append("[msg]: Get system info error!\r\n");
            }
        }

        /// <summary>
        /// 转换文件大小
        /// </summary>
        /// <param name="lth">获取文件长度</param>
        string getWjdx(long lth)
        {
            // A value of exactly 1024 falls into the byte branch, because the KB branch needs more
            // than 1024. Examples: 1024 gives "1024.00 B", 1536 gives "1.50 KB", and 1048576 gives
            // "1.00 MB".
            if (lth > 1024 && lth < 1048576)
            {
                double temp = (((double)lth) / 1024);
                return temp.ToString("0.00") + " KB";
            }
            else if (lth >= 1048576 && lth < 1073741824)
            {
                double temp = (((double)lth) / 1048576);
                return temp.ToString("0.00") + " MB";
            }
            else if (lth >= 1073741824)
            {
                double temp = (((double)lth) / 1073741824);
                return temp.ToString("0.00") + " GB";
            }
            else
            {
                double temp = (double)lth;
                return temp.ToString("0.00") + " B";
            }
        }

        private delegate void OneString(string str);
        /// <summary>
        /// 显示最新的版本号
        /// </summary>
        public void updateZxbbh(string str)
        {
            // Marshals to the UI thread when needed, then replaces the latest-version label text.
            if (newversion.InvokeRequired)
            {
                OneString d = new OneString(updateZxbbh);
                this.Invoke(d, new object[] { str });
            }
            else
            {
                newversion.Text = str;
            }
        }

        /// <summary>
        /// 窗体的初始化
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FileUpdateForm));
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.view = new System.Windows.Forms.Button();
            this.wjzdxlb = new System.Windows.Forms.Label();
            this.yxz = new System.Windows.Forms.Label();
            this.nowversion = new System.Windows.Forms.Label();
            this.newversion = new System.Windows.Forms.Label();
            this.yxzlb = new System.Windows.Forms.Label();
            this.dqwjdx = new System.Windows.Forms.Label();
            this.state = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.update = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar1.Location = new System.Drawing.Point(14, 251);
            this.progressBar1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(468, 22);
            this.progressBar1.TabIndex = 1;
            // 
            // view
            // 
            this.view.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.view.Enabled = false;
            this.view.Font = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.view.Location = new System.Drawing.Point(362, 287);
            this.view.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.view.Name = "view";
            this.view.Size = new System.Drawing.Size(120, 30);
            this.view.TabIndex = 3;
            this.view.Text = "查看更新内容";
            this.view.UseVisualStyleBackColor = true;
            this.view.Click += new System.EventHandler(this.view_Click);
            // 
            // wjzdxlb
            // 
            this.wjzdxlb.AutoSize = true;
            this.wjzdxlb.Font = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.wjzdxlb.Location = new System.Drawing.Point(12, 116);
            this.wjzdxlb.Name = "wjzdxlb";
            this.wjzdxlb.Size = new System.Drawing.Size(123, 20);
            this.wjzdxlb.TabIndex = 5;
            this.wjzdxlb.Text = "文件总大小：0 KB";
            // 
            // yxz
            // 
            this.yxz.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.yxz.AutoSize = true;
            this.yxz.Font = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.yxz.Location = new System.Drawing.Point(14, 224);
            this.yxz.Name = "yxz";
            this.yxz.Size = new System.Drawing.Size(143, 20);
            this.yxz.TabIndex = 6;
            this.yxz.Text = "已下载文件个数：0/0";
            // 
            // nowversion
            // 
            this.nowversion.AutoSize = true;
            this.nowversion.Font = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.nowversion.Location = new System.Drawing.Point(12, 56);
            this.nowversion.Name = "nowversion";
            this.nowversion.Size = new System.Drawing.Size(172, 20);
            this.nowversion.TabIndex = 7;
            this.nowversion.Text = "当前系统版本：正在加载...";
            // 
            // newversion
            // 
            this.newversion.AutoSize = true;
            this.newversion.Font = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.newversion.Location = new System.Drawing.Point(12, 86);
            this.newversion.Name = "newversion";
            this.newversion.Size = new System.Drawing.Size(172, 20);
            this.newversion.TabIndex = 8;
            this.newversion.Text = "最新系统版本：正在加载...";
            // 
            // yxzlb
            // 
            this.yxzlb.AutoSize = true;
            this.yxzlb.Font = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.yxzlb.Location = new System.Drawing.Point(12, 146);
            this.yxzlb.Name = "yxzlb";
            this.yxzlb.Size = new System.Drawing.Size(95, 20);
            this.yxzlb.TabIndex = 9;
            this.yxzlb.Text = "已下载：0 KB";
            // 
            // dqwjdx
            // 
            this.dqwjdx.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.dqwjdx.AutoSize = true;
            this.dqwjdx.Font = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.dqwjdx.Location = new System.Drawing.Point(12, 177);
            this.dqwjdx.Name = "dqwjdx";
            this.dqwjdx.Size = new System.Drawing.Size(165, 20);
            this.dqwjdx.TabIndex = 10;
            this.dqwjdx.Text = "当前下载文件大小：0 KB";
            // 
            // state
            // 
            this.state.AutoSize = true;
            this.state.Font = new System.Drawing.Font("微软雅黑", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.state.Location = new System.Drawing.Point(12, 23);
            this.state.Name = "state";
            this.state.Size = new System.Drawing.Size(137, 22);
            this.state.TabIndex = 11;
            this.state.Text = "状态：正在分析...";
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.wjzdxlb);
            this.groupBox1.Controls.Add(this.yxzlb);
            this.groupBox1.Controls.Add(this.state);
            this.groupBox1.Controls.Add(this.dqwjdx);
            this.groupBox1.Controls.Add(this.nowversion);
            this.groupBox1.Controls.Add(this.newversion);
            this.groupBox1.Location = new System.Drawing.Point(18, 4);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(464, 210);
            this.groupBox1.TabIndex = 12;
            this.groupBox1.TabStop = false;
            // 
            // update
            // 
            this.update.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.update.Enabled = false;
            this.update.Font = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.update.Location = new System.Drawing.Point(236, 287);
            this.update.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.update.Name = "update";
            this.update.Size = new System.Drawing.Size(120, 30);
            this.update.TabIndex = 13;
            this.update.Text = "更新";
            this.update.UseVisualStyleBackColor = true;
            this.update.Click += new System.EventHandler(this.update_Click);
            // 
            // FileUpdateForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.WhiteSmoke;
            this.ClientSize = new System.Drawing.Size(494, 330);
            this.Controls.Add(this.update);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.yxz);
            this.Controls.Add(this.view);
            this.Controls.Add(this.progressBar1);
            this.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.Name = "FileUpdateForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "ZENTANIX Works2更新";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FileUpdateForm_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FileUpdateForm_FormClosed);
            this.Load += new System.EventHandler(this.FileUpdateForm_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// 解析配置文件
        /// </summary>
        private bool jxXml()
        {
            try
            {
                // Language.ini decides which label ini is used. Each GetElementsByTagName(...)[0]
                // throws when the element is missing, so any absent setting makes the method
                // return false.
                language = GetIni("Language", "language", languagePath);
                if (language.Equals(LANG_CHINESE))
                    iniPath = chsIniPath;
                else if (language.Equals(LANG_ENGLISH))
                    iniPath = engIniPath;
                else
                    return false;
                xmldoc = new XmlDocument();
                xmldoc.Load(Application.StartupPath + "\\" + xmlName);
                dqbbh = xmldoc.GetElementsByTagName("nowVersion")[0].InnerText;
                // The address, user name and password are stored in a form that jiami.doubleJiem
                // converts before use.
                ftpAddress = jiami.doubleJiem(xmldoc.GetElementsByTagName("ipAddress")[0].InnerText);
                userName = jiami.doubleJiem(xmldoc.GetElementsByTagName("userName")[0].InnerText);
                userPassword = jiami.doubleJiem(xmldoc.GetElementsByTagName("userPassword")[0].InnerText);
                // "develop" is a relative path, so it is looked up in the process working
                // directory rather than in the startup folder; when it exists, the server folder
                // is fixed.
                if (File.Exists("develop"))
                    sharedFile = "LANREREL_DL//develop//IDE";
                else
                    sharedFile = xmldoc.GetElementsByTagName("sharedFile")[0].InnerText;
                // The unsupported-language case has already returned false above, so one of these
                // two branches always sets newVersionInfoName.
                if (language.Equals(LANG_CHINESE))
                    newVersionInfoName = xmldoc.GetElementsByTagName("chsNewInfoName")[0].InnerText;
                else if (language.Equals(LANG_ENGLISH))
                    newVersionInfoName = xmldoc.GetElementsByTagName("engNewInfoName")[0].InnerText;
                newVersionNumName = xmldoc.GetElementsByTagName("newVersionName")[0].InnerText;
                allBbFile = xmldoc.GetElementsByTagName("allBbFileName")[0].InnerText;
                pzwj = xmldoc.GetElementsByTagName("pzFileName")[0].InnerText;
                mainProgramName = xmldoc.GetElementsByTagName("mainProgramName")[0].InnerText;
                MD5FileName = xmldoc.GetElementsByTagName("MD5FileName")[0].InnerText;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private delegate void DownLoadFileFinish(long i, string lsc, string str);

        /// <summary>
        /// 需要下载的文件下载完成后
        /// </summary>
        /// <param name="bs">已下载大小</param>
        /// <param name="yxzL">已下载大小文本</param>
        /// <param name="str">已下载文件个数</param>
        public void LoadFileSucc(long bs, string yxzL, string str)
        {
            // Marshals to the UI thread when needed. The progress bar range is reset on every call
            // from fileLength, and the value is the running total of verified bytes.
            if (this.InvokeRequired)
            {
                DownLoadFileFinish d = new DownLoadFileFinish(LoadFileSucc);
                this.Invoke(d, new object[] { bs, yxzL, str });
            }
            else
            {
                progressBar1.Minimum = 0;
                progressBar1.Maximum = (int)fileLength;
                progressBar1.Value = (int)bs;
                yxzlb.Text = GetIni(SectionName, "loadFileSize_lb2", iniPath) + yxzL;
                yxz.Text = str;
            }
        }

        /// <summary>
        /// 判断是否已经连接ftp服务器
        /// </summary>
        private bool pingSuccess()
        {
            // Opens a download of the version file with a 30-second timeout and aborts it as soon
            // as the server responds; any exception counts as unreachable.
            try
            {
                FtpWebRequest request;
                FtpWebResponse response;
                request = (FtpWebRequest)WebRequest.Create(new Uri(ftpAddress + "//" + sharedFile + "//" + newVersionNumName));
                request.Credentials = new NetworkCredential(userName, userPassword);
                request.Method = WebRequestMethods.Ftp.DownloadFile;
                request.Timeout = 30000;
                response = (FtpWebResponse)request.GetResponse();
                request.Abort();
                response.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 更新失败，恢复原来文件
        /// </summary>
        private void RecoverFile()
        {
            // Order matters: copying the backup back first restores the changed files, then
            // DeleteAppFile removes the files the update added. Errors are ignored.
            try
            {
                CopyFolder(filepacketNameTemp3 + "\\", Application.StartupPath + "\\");
                //移除备份时不存在的文件
                DeleteAppFile();
            }
            catch (Exception)
            {
            }
        }

        private delegate void OneBool(bool bl);
        /// <summary>
        /// 让查看按钮可用/不可用
        /// </summary>
        public void SetChakanBut(bool bl)
        {
            // Marshals to the UI thread when needed, then enables or disables the button that
            // shows the release notes.
            if (view.InvokeRequired)
            {
                OneBool d = new OneBool(SetChakanBut);
                this.Invoke(d, new object[] { bl });
            }
            else
            {
                this.view.Enabled = bl;
            }
        }

        /// <summary>
        /// 显示文件大小
        /// </summary>
        public void setFileSize(string str)
        {
            // Marshals to the UI thread when needed, then shows the current file size label.
            if (dqwjdx.InvokeRequired)
            {
                OneString d = new OneString(setFileSize);
                this.Invoke(d, new object[] { str });
            }
            else
            {
                dqwjdx.Text = str;
            }
        }

        /// <summary>
        /// 显示信息
        /// </summary>
        public void setState(string str)
        {
            // Marshals to the UI thread when needed, then shows a status text, usually one read
            // from the label ini.
            if (state.InvokeRequired)
            {
                OneString d = new OneString(setState);
                this.Invoke(d, new object[] { str });
            }
            else
            {
                state.Text = str;
            }
        }

        /// <summary>
        /// 让升级按钮可用/不可用
        /// </summary>
        public void SetUpdateBut(bool bl)
        {
            // Marshals to the UI thread when needed, then enables or disables the Update button.
            if (update.InvokeRequired)
            {
                OneBool d = new OneBool(SetUpdateBut);
                this.Invoke(d, new object[] { bl });
            }
            else
            {
                this.update.Enabled = bl;
            }
        }

        /// <summary>
        /// 页面上的文件信息
        /// </summary>
        private void text_load()
        {
            // Runs on the UI thread during Load, after jxXml has set iniPath and dqbbh, so it sets
            // the controls directly.
            this.Text = GetIni(SectionName, "form_name", iniPath);
            state.Text = GetIni(SectionName, "state_lb1", iniPath);
            nowversion.Text = GetIni(SectionName, "nowVer_lb2", iniPath) + dqbbh;
            newversion.Text = GetIni(SectionName, "newVer_lb1", iniPath);
            wjzdxlb.Text = GetIni(SectionName, "totalSize_lb1", iniPath);
            yxzlb.Text = GetIni(SectionName, "loadFileSize_lb1", iniPath);
            yxz.Text = GetIni(SectionName, "loadCount_lb1", iniPath);
            dqwjdx.Text = GetIni(SectionName, "fileSize_lb1", iniPath);
            update.Text = GetIni(SectionName, "btn_lb1", iniPath);
            view.Text = GetIni(SectionName, "btn_lb2", iniPath);

        }

        /// <summary>
        /// 点击更新按钮
        /// </summary>
        private void update_Click(object sender, EventArgs e)
        {
            try
            {
                // The staging folder is created before the worker starts, because BeginUpdate
                // builds download paths from this field.
                filepacketNameTemp2 = Application.StartupPath + "\\" + tempFileName2;
                if (!Directory.Exists(filepacketNameTemp2))
                    Directory.CreateDirectory(filepacketNameTemp2);
                // The button is disabled before the thread starts, so a second click cannot start
                // a second update.
                update.Enabled = false;
                //启动线程
                th = new Thread(new ThreadStart(BeginUpdate));
                th.IsBackground = true;
                th.Start();
            }
            catch
            {
                state.Text = GetIni(SectionName, "state_lb3", iniPath);
                sb.Append("[msg]: update error!\r\n");
            }
        }

        /// <summary>
        /// 更新后显示的当前版本
        /// </summary>
        public void updateDqbbh(string str)
        {
            // Marshals to the UI thread when needed, then replaces the current-version label after
            // a successful update.
            if (nowversion.InvokeRequired)
            {
                OneString d = new OneString(updateDqbbh);
                this.Invoke(d, new object[] { str });
            }
            else
                nowversion.Text = str;
        }

        /// <summary>
        /// 弹出查看更新内容的小窗口
        /// </summary>
        private void view_Click(object sender, EventArgs e)
        {
            // Shows the release notes that DownloadPzwj saved in the first temp folder; the button
            // is enabled only after a newer version has been found.
            MessageForm mf = new MessageForm(filepacketNameTemp1 + "\\" + newVersionInfoName);
            mf.Show();
        }
        /// <summary>
        /// Read by FormClosing to decide whether closing must stop an update; BeginUpdate sets it
        /// at the start and clears it on every ending shown except the low-disk one.
        /// </summary>
        private static bool isUpdating = false;
    }
}
