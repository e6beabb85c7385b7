/*
 * Runs a page-by-page setup wizard whose pages, texts and rules come from setupFile.json. Each
 * entry of "pages" is shown by showPage, and its "id" picks the builder (options, eula, ready,
 * installing) or the picture layout used for wellcome and finish. Next and Back move curPage
 * through that array, and cfg holds the object of the page on screen, which the builders read. The
 * installing page runs installing on a worker task unless update is set; the worker reports
 * through static label, progress and message-box helpers that marshal onto the form thread.
 * installingState is shared by the worker and the Cancel handling, and with update set the wizard
 * goes straight to options with the last install folder and passes through installing and finish
 * without user input.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;

namespace Install
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// When true the wizard runs as an unattended update: the status helpers do nothing,
        /// message boxes return Cancel without showing, installing runs on the calling thread, and
        /// the finish page does not close the form.
        /// </summary>
        public static bool update = false;

        /// <summary>
        /// Fills lpszPath with the path of the shell folder chosen by nFolder; callers pass a
        /// buffer of capacity 260 and treat an empty result as no folder.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHGetSpecialFolderPath")]
        static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner,
            [Out] StringBuilder lpszPath, int nFolder, bool fCreate);

        const int CSIDL_COMMON_STARTMENU = 0x0016;  // fs Start Menu for ALL USERS 
        const int CSIDL_COMMON_PROGRAMS = 0x0017; // All Users\Programs
        const int CSIDL_DESKTOP = 0x0000;         // <desktop>

        /// <summary>
        /// Reads "appName" from the top level of the setup JSON rather than from the current page;
        /// it names the desktop link.
        /// </summary>
        public string getAppName()
        {
            return (string)setupFile.json["appName"];
        }

        /// <summary>
        /// Index into "pages" of the page on screen; -1 until the first showPage call. Next and
        /// Back change it before showing the new page.
        /// </summary>
        private int curPage = -1;
        private string curPageId = "";
        /// <summary>
        /// Absolute form of curDestFolder, fixed when installing starts; plugins, shortcuts and the
        /// finish action resolve their relative program paths against it.
        /// </summary>
        string destPath;
        /// <summary>
        /// Folder picked on the options page; starts as Program Files plus "defaultInstallFolder",
        /// or as the last install folder on update.
        /// </summary>
        string curDestFolder;
        /// <summary>
        /// File records built on the options page after the OS rules are applied; their "size"
        /// values are summed into installFilesSize.
        /// </summary>
        JObject[] installFilesList;
        ulong installFilesSize;
        /// <summary>
        /// Loaded once in startWizard; bigPic fills the left of the wellcome and finish pages and
        /// its height sets the window height, smallPic sits in the header strip.
        /// </summary>
        Image bigPic;
        Image smallPic;

        /// <summary>
        /// Draws a two-pixel etched rule at height pos as two 1-pixel panels, a darker one above a
        /// lighter one, as wide as the whole form.
        /// </summary>
        private void putDividerLine(Control.ControlCollection container, int pos)
        {
            Panel sep1 = new Panel();
            sep1.BackColor = Color.FromArgb(150, 150, 150);
            sep1.Location = new Point(0, pos);
            sep1.Size = new Size(this.Size.Width, 1);
            container.Add(sep1);
            Panel sep2 = new Panel();
            sep2.BackColor = Color.FromArgb(224, 224, 224);
            sep2.Location = new Point(0, pos + 1);
            sep2.Size = new Size(this.Size.Width, 1);
            container.Add(sep2);
        }

        /// <summary>
        /// Builds the install-folder page and computes the file list and total size; on update it
        /// shows the installing page at once instead of waiting for the user.
        /// </summary>
        private void OptionsPage(Panel panel)
        {
            Size sz = panel.Size;
            // Centres the 70-pixel group box vertically; for example a 230-pixel pane gives nY =
            // (230 - 70) / 2 = 80.
            int nY = (sz.Height - 70) / 2;
            GroupBox groupBox = new GroupBox();
            groupBox.Text = (string)cfg["instdir-group"];
            groupBox.Font = Font;
            groupBox.Location = new Point(20, nY);
            groupBox.Size = new Size(this.contentPanel.Size.Width - 40, 70);
            panel.Controls.Add(groupBox);
            Button browse = new Button();
            browse.Text = (string)cfg["instdir-browse"] + "...";
            browse.AutoSize = true;
            browse.Padding = new Padding(6, 0, 6, 2);
            // The button is added hidden so its auto-sized width is known, then placed 30 pixels
            // from the panel's right edge and shown.
            browse.Visible = false;
            panel.Controls.Add(browse);
            browse.Location = new Point(this.contentPanel.Size.Width - 30 - browse.Size.Width, nY + 26);
            browse.BringToFront();
            browse.Visible = true;
            labDir = new Label();
            labDir.Location = new Point(30, nY + 26);
            // The folder label fills the space from x=30 up to the browse button and takes the
            // button's height, so its centred text lines up with the button caption.
            labDir.Size = new Size(contentPanel.Size.Width - 30 - browse.Size.Width - 40, browse.Size.Height);
            labDir.TextAlign = ContentAlignment.MiddleLeft;
            panel.Controls.Add(labDir);
            labDir.BringToFront();

            Label instSizeLab = new Label();
            instSizeLab.Location = new Point(20, nY + 80);
            instSizeLab.AutoSize = true;
            instSizeLab.Text = (string)cfg["instSize"];
            panel.Controls.Add(instSizeLab);
            Label freeSpaceLab = new Label();
            freeSpaceLab.Location = new Point(20, nY + 97);
            freeSpaceLab.AutoSize = true;
            freeSpaceLab.Text = (string)cfg["freeSpace"];
            panel.Controls.Add(freeSpaceLab);
            // Both caption labels get the width of the wider one, so the value labels placed after
            // them line up in one column.
            if(freeSpaceLab.Size.Width > instSizeLab.Size.Width){
                instSizeLab.AutoSize = false;
                instSizeLab.Size = new Size(freeSpaceLab.Size.Width, freeSpaceLab.Size.Height);
            } else {
                freeSpaceLab.AutoSize = false;
                freeSpaceLab.Size = new Size(instSizeLab.Size.Width, instSizeLab.Size.Height);
            }

            List<string> ignoreFiles = new List<string>();
            Dictionary<string, string> renameFiles = new Dictionary<string, string>();
            // The OS version decides whether the "if_ge_win8" or "if_lt_win8" rule list applies; a
            // missing list means no rules.
            System.Version win8Version = new System.Version("6.2.9200.0");
            JArray arrRules;
            if(Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= win8Version){
                arrRules = (JArray)cfg["if_ge_win8"];
            } else {
                arrRules = (JArray)cfg["if_lt_win8"];
            }
            if (arrRules != null){
                // Each rule either names a file to leave out under "ignore", or else holds a
                // two-element "rename" array of source then target name; a repeated source name
                // makes Dictionary.Add throw.
                for (int i = 0; i < arrRules.Count; i++)
                {
                    JObject rc = (JObject)arrRules[i];
                    if (rc["ignore"] != null){
                        ignoreFiles.Add((string)rc["ignore"]);
                        continue;
                    }
                    JArray arrRenameFiles = (JArray)rc["rename"];
                    renameFiles.Add((string)arrRenameFiles[0], (string)arrRenameFiles[1]);
                }
            }
            // The summed "size" values become the installation size shown here and the total later
            // passed to installFiles and the uninstaller.
            installFilesList = setupFile.getInstallFilesList(ignoreFiles, renameFiles);
            installFilesSize = 0;
            for (int i = 0; i < installFilesList.Length; i++){
                JObject rc = installFilesList[i];
                installFilesSize += (ulong)rc["size"];
            }
            Label instSizeLabVal = new Label();
            // Value labels start 5 pixels right of the equalised caption width.
            instSizeLabVal.Location = new Point(20 + freeSpaceLab.Size.Width + 5, nY + 80);
            instSizeLabVal.AutoSize = true;
            instSizeLabVal.Text = spaceStr(installFilesSize);
            panel.Controls.Add(instSizeLabVal);
            this.freeSpaceLabVal = new Label();
            freeSpaceLabVal.Location = new Point(20 + freeSpaceLab.Size.Width + 5, nY + 97);
            freeSpaceLabVal.AutoSize = true;
            panel.Controls.Add(freeSpaceLabVal);
            // Choosing a folder puts focus back on Next, so Enter moves on, and repeats the
            // free-space lookup for the new folder; a cancelled dialog changes nothing.
            browse.Click += (object s, EventArgs e) =>
            {
                FolderBrowserDialog folderBrowserDialog1 = new FolderBrowserDialog();
                if (folderBrowserDialog1.ShowDialog() == DialogResult.OK){
                    this.nextButton.Select();
                    changeDestFolder(folderBrowserDialog1.SelectedPath);
                }
            };
            // On a normal run this shows the current folder and its free space; on update the page
            // is replaced at once by the installing page.
            if(!update){
                changeDestFolder(curDestFolder);
            } else {
                showPage("installing");
            }
        }
        Label freeSpaceLabVal;
        Label labDir;
        /// <summary>
        /// Stores and shows the folder, then looks up free space on a background task that posts
        /// the result back to the label. Path.GetFullPath runs here on the form thread, so an
        /// invalid path throws before the task starts.
        /// </summary>
        void changeDestFolder(string str)
        {
            curDestFolder = str;
            labDir.Text = curDestFolder;
            string fullPath = Path.GetFullPath(curDestFolder);
            Task task = new Task(() => {
                calcFreeSpace(freeSpaceLabVal, fullPath);
            });
            task.Start();
        }


        /// <summary>
        /// Formats a byte count in decimal units with one truncated decimal: 1,234,567,890 gives 1
        /// and 234,567,890 / 100,000,000 = 2, so "1.2GB"; 2,500 gives "2.5KB". The tests are
        /// strict, so exactly 1,000,000 prints as "1000.0KB" and 1,000 as "1000B".
        /// </summary>
        string spaceStr(ulong val)
        {
            if (val > 1000000000){
                return (val / 1000000000).ToString() + "." + ((val % 1000000000) / 100000000) + "GB";
            }
            if (val > 1000000){
                return (val / 1000000).ToString() + "." + ((val % 1000000) / 100000) + "MB";
            }
            if (val > 1000){
                return (val / 1000).ToString() + "." + ((val % 1000) / 100) + "KB";
            }
            return val.ToString() + "B";
        }


        // Retrieves the number of free bytes of the file system on which the named directory resides.
        void calcFreeSpace(Label lab, string folder)
        {
            ulong userFree;
            ulong totalSize;
            // Runs on a worker task, so the label is changed through BeginInvoke on the form
            // thread; when FolderFreeBytes returns false the label keeps its previous text.
            if (Install.FolderFreeBytes(folder, out userFree, out totalSize)){
                lab.BeginInvoke((MethodInvoker)(() => { lab.Text = spaceStr(userFree); }));
            }
        }


        /// <summary>
        /// Shows the summary text and relabels Next with "installButton"; showPage restores the
        /// normal label on the next page.
        /// </summary>
        void ReadyPage(Panel panel)
        {
            this.nextButton.Text = (string)cfg["installButton"];
            Label infoText = new Label();
            infoText.Text = (string)cfg["infoText"];
            infoText.AutoSize = true;
            infoText.MaximumSize = new Size(panel.Size.Width - 40, 0);
            // Added hidden so its wrapped height, with width capped at the pane width minus 40, is
            // known; it is then centred but placed no lower than y=40, e.g. a 230 pane and
            // 50-pixel text give min(40, 90) = 40.
            infoText.Visible = false;
            panel.Controls.Add(infoText);
            infoText.Location = new Point(20, Math.Min(40, (panel.Size.Height - infoText.Size.Height) / 2));
            infoText.Visible = true;
        }

        /// <summary>
        /// Object of the page on screen, set by showPage(int); page builders and runPlugins read
        /// their texts and rules from it.
        /// </summary>
        JObject cfg;

        /// <summary>
        /// richTextBox1 belongs to the form, not to the cleared content pane, so it is placed in
        /// form coordinates by adding the pane's Y offset and must be hidden by showPage on other
        /// pages.
        /// </summary>
        void EulaPage(Panel panel)
        {
            this.richTextBox1.SetBounds(20, 10 + panel.Location.Y, panel.Size.Width - 40, panel.Size.Height - 70);

            // License bytes are decoded as ASCII and assigned as RTF, so the license file has to
            // be RTF text.
            byte[] bytesData = setupFile.getFile((string)cfg["licenseFile"]);
            richTextBox1.Rtf = System.Text.Encoding.ASCII.GetString(bytesData);
            richTextBox1.ReadOnly = true;
            // Selecting everything applies the 10-pixel indents to the whole document; the
            // selection is then collapsed to nothing.
            richTextBox1.SelectAll();
            richTextBox1.SelectionIndent += 10;
            richTextBox1.SelectionRightIndent += 10;
            richTextBox1.SelectionLength = 0;
            richTextBox1.SelectionBackColor = richTextBox1.BackColor;
            richTextBox1.BringToFront();
            richTextBox1.Visible = true;
            // Accept is preselected, so Next starts enabled on this page.
            RadioButton accept = new RadioButton();
            accept.AutoSize = true;
            accept.Location = new Point(20, panel.Size.Height - 50);
            accept.Text = (string)cfg["acceptText"];
            accept.Checked = true;
            panel.Controls.Add(accept);
            RadioButton notAccept = new RadioButton();
            notAccept.AutoSize = true;
            notAccept.Location = new Point(20, panel.Size.Height - 30);
            notAccept.Text = (string)cfg["noAcceptText"];
            panel.Controls.Add(notAccept);
            // Both radio buttons sit in the same pane, so they exclude each other and any choice
            // toggles notAccept; Next is enabled exactly when accept is checked.
            notAccept.CheckedChanged += (object s, EventArgs e) =>
            {
                nextButton.Enabled = accept.Checked;
            };
        }

        /// <summary>
        /// Static so the static helpers below, which the install worker calls, can reach the
        /// current page's controls and the form.
        /// </summary>
        static Label installLabel;
        static ProgressBar installProgress;
        static MainForm that;
        /// <summary>
        /// Shared install state: 0 not started, 1 installing, 2 cancel question pending, 3 stopped
        /// by the user, 4 rolled back, 5 succeeded. It is volatile because the worker and the form
        /// thread both read and write it.
        /// </summary>
        private static volatile int installingState = 0;

        /// <summary>
        /// Disables navigation, sets state 1 and starts the install on a new task, or on update
        /// runs it synchronously on the calling thread.
        /// </summary>
        void InstallingPage(Panel panel)
        {
            Label lab = new Label();
            lab.SetBounds(20, (panel.Size.Height - 80)/2 - 20, panel.Size.Width - 40, 20);
            panel.Controls.Add(lab);

            ProgressBar pr = new ProgressBar();
            pr.SetBounds(20, (panel.Size.Height - 80)/2, panel.Size.Width - 40, 20);
            panel.Controls.Add(pr);
            backButton.Enabled = false;
            nextButton.Enabled = false;
            installingState = 1;
            if(update){
                installing(lab, pr);
            } else {
                Task task = new Task(() => { installing(lab, pr); });
                task.Start();
            }
        }

        /// <summary>
        /// Waits in 50 ms steps while a cancel question is pending, then reports whether the user
        /// confirmed stopping. It must not be called on the form thread while the state is 2, since
        /// that thread is the one showing the question.
        /// </summary>
        public static bool isInstallingStopped()
        {
            while (installingState == 2) //pending
            {
                Thread.Sleep(50);
            }
            return installingState == 3; //Stopped
        }

        /// <summary>
        /// Posts the text to the install label without waiting; does nothing on update.
        /// </summary>
        public static void setInstallingLabel(string str)
        {
            if(update){
                return;
            }
            installLabel.BeginInvoke((MethodInvoker)(() => { installLabel.Text = str; }));
        }

        /// <summary>
        /// Posts the percentage to the progress bar, whose default range is 0 to 100; does nothing
        /// on update.
        /// </summary>
        public static void setInstallingProgress(int prc)
        {
            if(update){
                return;
            }
            installProgress.BeginInvoke((MethodInvoker)(() => { installProgress.Value = prc; }));
        }

        /// <summary>
        /// Shows a message box on the form thread and waits for the answer, so worker code can ask
        /// the user; on update it returns Cancel without asking.
        /// </summary>
        public static DialogResult installingMsgBox(string str, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            if(update){
                return DialogResult.Cancel;
            }
            string setupTitle = (string)setupFile.json["setupTitle"];
            return (DialogResult)that.Invoke(new Func<DialogResult>( () => MessageBox.Show(that, str, setupTitle, buttons, icon )));
        }

        /// <summary>
        /// Starts programFile in destPath. With wait it hides the window, collects standard output
        /// and returns it after the process exits; without wait it returns "" right after starting.
        /// An exception is returned as its text, and runPlugins treats any non-empty result as an
        /// error.
        /// </summary>
        private string runPlugin(string programFile, string args, bool wait = true)
        {
            Process proc = new Process();
            string result = "";
            try
            {
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.FileName = programFile;
                proc.StartInfo.Arguments = args;
                proc.StartInfo.WorkingDirectory = destPath;
                if(wait){
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.RedirectStandardOutput = true;
                    // Lines are appended with no separator; Data is null at end of stream, which
                    // appends nothing.
                    proc.OutputDataReceived += (sender, _res) => result += _res.Data;
                }
                proc.Start();
                if(wait){
                    // Asynchronous reading can only begin after Start; WaitForExit without a
                    // timeout also waits for the redirected output to be drained.
                    proc.BeginOutputReadLine();
                    proc.WaitForExit();
                }
            }
            catch (Exception e)
            {
                return e.ToString();
            }
            return result;
        }

        /// <summary>
        /// Runs a program with a hidden window and waits for it; returns "" once it exits, whatever
        /// its exit code, or the exception text if starting failed.
        /// </summary>
        private static string runSystemCommand(string program, string args)
        {
            try
            {
                Process proc = new Process();
                System.Diagnostics.ProcessStartInfo procStartInfo = new System.Diagnostics.ProcessStartInfo();
                procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                procStartInfo.FileName = program;
                procStartInfo.Arguments = args;
                proc.StartInfo = procStartInfo;
                proc.Start();
                proc.WaitForExit();
            }
            catch (Exception e)
            {
                return e.ToString();
            }
            return "";
        }

        /// <summary>
        /// Program run from the finish page when its check box is ticked; set only after a
        /// successful install that has a "successAction", and cleared after a failure.
        /// </summary>
        JObject finishAction;
        /// <summary>
        /// Runs each "postInstall" entry in order with its title as status. "install_service"
        /// entries create a service through sc.exe, other entries run a program from the install
        /// folder. The first non-empty result shows an error with "postInstallError" and returns
        /// false, which makes installing roll back; no entries counts as success.
        /// </summary>
        private bool runPlugins()
        {
            JArray arrPlugs = (JArray)cfg["postInstall"];
            if(arrPlugs == null){
                return true;
            }
            for (int i = 0; i < arrPlugs.Count; i++)
            {
                JObject rc = (JObject)arrPlugs[i];
                string title = (string)rc["title"];
                setInstallingLabel(title);
                string result;
                if((string)rc["command"] == "install_service"){
                    string binpath = (string)rc["binpath"];
                    // binpath is taken relative to the install folder unless it starts with
                    // system32\.
                    if(!binpath.StartsWith("system32\\")){
                        binpath = Path.Combine(destPath, binpath);
                    }
                    // For kernel services an existing service key has its "DeleteFlag" value
                    // removed before creation; a missing key or any registry error is ignored.
                    if ((string)rc["type"] == "kernel"){
                        RegistryKey rkey = null;
                        try{
                            rkey = Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet\\services\\" + (string)rc["name"], true);
                            if (rkey != null){
                              rkey.DeleteValue("DeleteFlag", false);
                              rkey.Close();
                            }
                        }catch (System.Exception){
                        }
                    }
                    // sc.exe expects a space after each "name="; e.g. name svc, type kernel, start
                    // demand gives: create "svc" type= "kernel" start= "demand" ... The group is
                    // appended unquoted and only when non-empty.
                    string str = string.Format("create \"{0}\" type= \"{1}\" start= \"{2}\" error= \"{3}\" binpath= \"{4}\" displayname= \"{5}\"", 
                        (string)rc["name"], (string)rc["type"], (string)rc["start"], (string)rc["error"], binpath, (string)rc["displayname"]);
                    string group = (string)rc["group"];
                    if(group != null && group != ""){
                        str += " group= " + group;
                    }
                    // Only the result of the create call decides success; the description and
                    // start steps below do not affect it.
                    result = runSystemCommand("sc.exe", str);
                    if (rc["description"] != null){
                        runSystemCommand("sc.exe", string.Format("description \"{0}\" \"{1}\"", (string)rc["name"], (string)rc["description"]));
                    }
                    // Auto-start services are started at once unless already running; errors while
                    // starting are ignored.
                    if((string)rc["start"] == "auto"){
                        ServiceController sc = new ServiceController((string)rc["name"]);
                        try{
                            if(sc.Status != ServiceControllerStatus.Running){
                                sc.Start();
                            }
                        }catch (System.Exception){
                        }
                    }
                } else {
                    result = runPlugin(Path.Combine(destPath, (string)rc["program"]), (string)rc["arguments"]);                   
                }
                // Any text counts as a failure, including ordinary program output.
                if (result != "")
                {
                    installingMsgBox(title + "\n\n" + result + "\n\n" + (string)cfg["postInstallError"], MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Asks the service to stop and waits up to 30 seconds; returns true in every case,
        /// including a missing service, a failed Stop or a timeout.
        /// </summary>
        public static bool stopService(string svcName)
        {
            try{
                ServiceController sc = new ServiceController(svcName);
                if(sc.Status != ServiceControllerStatus.Stopped){
                    try{
                        sc.Stop();
                    }catch (System.Exception){
                        return true;
                    }
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 30));
                }
            }catch (System.Exception){
            }
            return true;
        }

        /// <summary>
        /// Install sequence: stop "preInstall" services, copy files, create Start-menu entries,
        /// register the uninstaller, run post-install steps. Each step runs only if the one before
        /// succeeded. A failure or a confirmed cancel deletes the install folder tree and ends in
        /// state 4, success ends in state 5, and both then show the next page.
        /// </summary>
        void installing(Label lab, ProgressBar pr)
        {
            // The controls are stored before the first status call, because the static helpers
            // read them.
            installLabel = lab;
            installProgress = pr;
            setInstallingLabel((string)cfg["copyingFiles"]);
            destPath = Path.GetFullPath(curDestFolder);
            // Keys added here and in createStartMenu go into the "uninstall" object, which is then
            // serialized and handed to the uninstaller.
            JObject uninstallParams = (JObject)setupFile.json["uninstall"];
            uninstallParams["appRegKey"] = setupFile.json["appRegKey"];
            uninstallParams["destPath"] = destPath;

            JArray arrPreplugs = (JArray)cfg["preInstall"];
            if(arrPreplugs != null){
                for (int i = 0; i < arrPreplugs.Count; i++)
                {
                    JObject rc = (JObject)arrPreplugs[i];
                    if((string)rc["command"] == "stop_service"){
                        stopService((string)rc["serviceName"]);
                    }
                }
            }
            bool ok = false;
            if (Install.installFiles(destPath, installFilesList, installFilesSize)){
                // The stop check comes after copying, so a cancel confirmed during copying also
                // leads to roll back here.
                if(!isInstallingStopped() && createStartMenu(ref uninstallParams)){
                    // The size is passed in KiB with truncation, e.g. 5,242,880 bytes gives 5120.
                    if(Install.CreateUninstaller(destPath, (int)(installFilesSize/1024), JsonConvert.SerializeObject(uninstallParams))){
                        if (runPlugins()){
                            ok = true;
                        }
                    }
                }
            }
            if (!ok){
                setInstallingLabel((string)cfg["rollBack"]);
                setInstallingProgress(0);
                int cnt = 0;
                // The file list is taken before deletion only to scale progress: each file
                // reported by the callback adds one step, e.g. the 3rd of 12 gives 100 * 3 / 12 =
                // 25%.
                string[] fnms = System.IO.Directory.GetFiles(destPath, "*", System.IO.SearchOption.AllDirectories);
                Install.deleteDirectoryTree(destPath, (fnm) => { setInstallingProgress(100 * (++cnt) / fnms.Length); });
                installingState = 4;
            } else {
                installingState = 5;
            }
            // The worker posts the page change to the form thread; on update it runs directly. The
            // page after installing is expected to be finish.
            if(!update){
                that.BeginInvoke((MethodInvoker)(() => { showPage(this.curPage + 1); }));
            } else {
                showPage(this.curPage + 1);
            }
        }

        /// <summary>
        /// Looks up a page by id starting at index 1 and shows the first match; if the loop ends
        /// without a match the form closes. curPageId is overwritten while searching and set again
        /// by showPage(int).
        /// </summary>
        private void showPage(string pageId)
        {
            for(int i=1; ; i++){
                JObject jsonObj = (JObject)setupFile.json["pages"][i];
                if(jsonObj == null){
                    break;
                }
                curPageId = (string)jsonObj["id"];
                if(curPageId == pageId){
                    showPage(i);
                    return;
                }
            }
            this.Close();
        }

        /// <summary>
        /// Rebuilds the content panel for page nPage: resets the buttons, then lays out either the
        /// picture page (wellcome, finish) or a header strip over a pane filled by the builder for
        /// the page's id; an id with no builder gets only the header.
        /// </summary>
        private void showPage(Int32 nPage)
        {
            curPage = nPage;
            cfg = (JObject)setupFile.json["pages"][nPage];
            curPageId = (string)cfg["id"];
            // richTextBox1 is not inside the cleared panel, so every page other than eula hides it
            // here.
            if(curPageId != "eula"){
                richTextBox1.Visible = false;
            }
            backButton.Visible = nPage > 0;
            nextButton.Select();
            nextButton.Enabled = true;
            // The Next caption is reset on each page because the ready and finish pages replace
            // it.
            nextButton.Text = (string)setupFile.json["nextButton"] + " >";

            contentPanel.Controls.Clear();
            
            // Picture layout: bigPic on the left and a white panel to its right holding the
            // heading and text.
            if (curPageId == "wellcome" || curPageId == "finish")
            {
                PictureBox pictureBox = new PictureBox();
                pictureBox.Image = bigPic;
                pictureBox.Size = pictureBox.Image.Size;
                pictureBox.Location = new Point(0, 0);
                contentPanel.Controls.Add(pictureBox);
                pictureBox.BringToFront();

                Panel panel = new Panel();
                panel.BackColor = Color.White;
                panel.Location = new Point(pictureBox.Image.Width, 0);
                panel.Size = new Size(this.Size.Width - pictureBox.Image.Width, pictureBox.Image.Height);
                contentPanel.Controls.Add(panel);

                Label head = new Label();
                head.Text = (string)cfg["head"];
                head.Font = new Font(Font.FontFamily, Font.Size*1.6f, FontStyle.Regular);
                head.AutoSize = true;
                head.MaximumSize = new Size(panel.Size.Width - 40, 0);
                head.Location = new Point(20, 20);
                panel.Controls.Add(head);

                Label sub1 = new Label();
                // On finish the text depends on installingState: 5 shows "successStatus", anything
                // else, including a cancel before installing, shows "failStatus".
                sub1.Text = curPageId == "wellcome" ? (string)cfg["sub1"] : (string)cfg[installingState == 5 ? "successStatus" : "failStatus"];
                sub1.Font = Font;
                sub1.AutoSize = true;
                sub1.MaximumSize = new Size(panel.Size.Width - 20, 0);
                sub1.Location = new Point(20, 140);
                panel.Controls.Add(sub1);

                if(curPageId == "wellcome"){
                    Label sub2 = new Label();
                    sub2.Text = (string)cfg["sub2"];
                    sub2.Font = Font;
                    sub2.AutoSize = true;
                    sub2.MaximumSize = new Size(panel.Size.Width - 20, 0);
                    sub2.Location = new Point(20, 140 + sub1.Size.Height + 40);
                    panel.Controls.Add(sub2);
                    backButton.Visible = false;
                }
                if (curPageId == "finish")
                {
                    // From here the window closes without the cancel question.
                    canClose = true;
                    backButton.Visible = false;
                    nextButton.Text = (string)cfg["finishButton"];
                    cancelButton.Enabled = false;
                    if (installingState == 5){
                        JObject act = (JObject)cfg["successAction"];
                        // With update set the action is offered only when "noUpdate" is absent.
                        if (act != null && (!update || act["noUpdate"] == null))
                        {
                            // The check box is created once and reused if the finish page is shown
                            // again.
                            if (finishActionChk == null){
                                finishActionChk = new CheckBox();
                            }
                            finishActionChk.Text = (string)act["checkBoxText"];
                            // checkBoxState 0 leaves it unticked, any other value ticks it, and 2
                            // also locks it.
                            finishActionChk.Checked = ((int)act["checkBoxState"] != 0);
                            finishActionChk.Enabled = ((int)act["checkBoxState"] != 2);
                            finishActionChk.BackColor = Color.FromArgb(220, 220, 220);
                            finishActionChk.Padding = new Padding(4, 2, 4, 2);
                            finishActionChk.AutoSize = true;
                            finishActionChk.MaximumSize = new Size(panel.Size.Width - 20, 0);
                            finishActionChk.Location = new Point(20, 140 + sub1.Size.Height + 40);
                            panel.Controls.Add(finishActionChk);
                            finishAction = (JObject)act["action"];
                        }
                    } else {
                        finishAction = null;
                    }
                    // A silent update presses Finish by itself, running the success action after a
                    // successful install unless "noUpdate" is set.
                    if (update){
                        nextButtonClicked();
                    }
                }
            } else {
                // Header layout: a white 60-pixel strip with the page heading, subtitle and small
                // picture, then a divider and a pane for the page body.
                backButton.Visible = true;
                Panel panel = new Panel();
                panel.BackColor = Color.White;
                panel.Location = new Point(0, 0);
                panel.Size = new Size(this.contentPanel.Size.Width, 60);
                PictureBox pictureBox = new PictureBox();
                pictureBox.Image = smallPic;
                pictureBox.Size = pictureBox.Image.Size;
                // The small picture is placed in the right-most 60 pixels of the strip.
                pictureBox.Location = new Point(panel.Size.Width - 60, 0);
                panel.Controls.Add(pictureBox);
                pictureBox.BringToFront();

                Label head = new Label();
                head.Text = (string)cfg["head"];
                head.Font = new Font(Font, FontStyle.Bold);
                head.AutoSize = true;
                head.MaximumSize = new Size(panel.Size.Width - 20, 0);
                head.Location = new Point(10, 5);
                panel.Controls.Add(head);

                Label sub = new Label();
                sub.Text = (string)cfg["sub"];
                sub.Font = Font;
                sub.AutoSize = true;
                sub.MaximumSize = new Size(panel.Size.Width - 20, 0);
                sub.Location = new Point(20, 5 + head.Size.Height + 5);
                panel.Controls.Add(sub);
                contentPanel.Controls.Add(panel);

                // The divider takes rows 60 and 61, so the body pane starts at y=62.
                putDividerLine(contentPanel.Controls, panel.Size.Height);

                Panel contentPane = new Panel();
                contentPane.Location = new Point(0, 62);
                contentPane.Size = new Size(this.contentPanel.Width, this.contentPanel.Height - 62);
                contentPanel.Controls.Add(contentPane);

                if (curPageId == "options")
                {
                    OptionsPage(contentPane);
                }
                else if (curPageId == "ready")
                {
                    ReadyPage(contentPane);
                }
                else if (curPageId == "eula")
                {
                    EulaPage(contentPane);
                }
                else if (curPageId == "installing")
                {
                    InstallingPage(contentPane);
                }
            }
        }

        /// <summary>
        /// The instance is stored in that first, so the static helpers can reach the form.
        /// </summary>
        public MainForm()
        {
            MainForm.that = this;
            InitializeComponent();
        }

        /// <summary>
        /// Runs on Load: applies texts, images and font from the setup JSON and sets the window
        /// height to bigPic's height plus 76, then shows page 0, or on update goes to options with
        /// the last install folder, closing if none is recorded.
        /// </summary>
        public void startWizard()
        {
            curDestFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), (string)setupFile.json["defaultInstallFolder"]);
            this.cancelButton.Text = (string)setupFile.json["cancelButton"];
            this.backButton.Text = "< " + (string)setupFile.json["prevButton"];
            bigPic = new Bitmap(setupFile.getFileStream("custom\\setup_big.png"));
            smallPic = new Bitmap(setupFile.getFileStream("custom\\setup_small.png"));
            this.Size = new Size(this.Size.Width, bigPic.Height + 76);
            // Draws a rule along the bottom edge of the content panel, above the buttons.
            putDividerLine(this.Controls, contentPanel.Height);
            this.Font = new Font(SystemFonts.DialogFont.FontFamily, 9, FontStyle.Regular);
            this.cancelButton.Font = this.Font;
            this.nextButton.Font = this.Font;
            this.Text = (string)setupFile.json["setupTitle"];
            if(!update){
                showPage(0);
            } else {
                curDestFolder = Install.GetLastInstallDir();
                if(curDestFolder != ""){
                    showPage("options");
                } else {
                    Close();
                }
            }
        }

        /// <summary>
        /// Before installing (state 0) a Yes jumps to the finish page. During installing (state 1)
        /// the state is 2 while the question is open, then Yes sets 3 so the worker rolls back and
        /// No returns to 1. In states above 1 it does nothing.
        /// </summary>
        private void confirmCancel()
        {
            if (installingState > 1)
            {
                return;
            }
            if (installingState == 1){
                installingState = 2; //pending
            }
            if (MessageBox.Show((string)setupFile.json["instMsgCancel"], (string)setupFile.json["setupTitle"], MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                if (installingState == 2){
                    installingState = 3; //stopped
                    return;
                } else {
                    // Advances curPage to the first page whose id is "finish"; the page list has
                    // to contain one.
                    for (; (string)setupFile.json["pages"][curPage]["id"] != "finish"; curPage++)
                    {
                    }
                    showPage(curPage);
                }
            } else {
                if(installingState == 2){
                    installingState = 1; //installing
                }
            }
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            confirmCancel();
        }

        /// <summary>
        /// Creates a folder named "startMenu.title" under the all-users Programs folder with one
        /// shortcut per item into destPath, and records it as "startMenuPath" for the uninstaller.
        /// It returns true whenever it returns, including when no "startMenu" is configured or the
        /// Programs path comes back empty.
        /// </summary>
        bool createStartMenu(ref JObject uninstallParams){
            JObject startMenu = (JObject)setupFile.json["startMenu"];
            if (startMenu == null){
                return true;
            }
            StringBuilder psz = new StringBuilder(260);
            SHGetSpecialFolderPath(IntPtr.Zero, psz, CSIDL_COMMON_PROGRAMS, false);
            if (!String.IsNullOrEmpty(psz.ToString())){
                string folderName = (string)startMenu["title"];
                string folder = System.IO.Path.Combine(psz.ToString(), folderName);
                uninstallParams["startMenuPath"] = folder;
                System.IO.Directory.CreateDirectory(folder);
                JArray arrItems = (JArray)startMenu["items"];
                foreach (JObject item in arrItems)
                {
                    // Each item's link is named after its own "title", or the menu's title.
                    string itemName = (string)item["title"] ?? folderName;
                    createLink(itemName, System.IO.Path.Combine(folder, itemName + ".lnk"), Path.Combine(destPath, (string)item["program"]));
                }
            }
            return true;
        }
        /// <summary>
        /// Resolves the app's link path on the desktop; with delete true it removes that link
        /// through safeDeleteFile, with the default false it does nothing.
        /// </summary>
        void createDesktopIcon(bool delete = false)
        {
            StringBuilder psz = new StringBuilder(260);
            SHGetSpecialFolderPath(IntPtr.Zero, psz, CSIDL_DESKTOP, false);
            if (!String.IsNullOrEmpty(psz.ToString())){
                string linkFnm = Path.Combine(psz.ToString(), getAppName() + ".lnk");
                if (delete){
                    Install.safeDeleteFile(linkFnm, true);
                }
            }
        }

        /// <summary>
        /// Writes a .lnk file at linkFnm pointing at targetFnm, with the target's folder as working
        /// directory and name as description; icon and arguments are set only when given.
        /// </summary>
        void createLink(string name, string linkFnm, string targetFnm, string iconFnm = null, string arguments = null){
            using (ShellUtil.ShellLink shellLink = new ShellUtil.ShellLink())
            {
                shellLink.Target = targetFnm;
                shellLink.WorkingDirectory = Path.GetDirectoryName(targetFnm);
                shellLink.Description = name;
                if (iconFnm != null){
                    shellLink.IconPath = iconFnm;
                }
                if(!String.IsNullOrEmpty(arguments)){
                    shellLink.Arguments = arguments;
                }
                shellLink.DisplayMode = ShellUtil.ShellLink.LinkDisplayMode.edmNormal;
                shellLink.Save(linkFnm);
            }
        }

        /// <summary>
        /// Tests for at least one entry by taking only the first element of the lazy enumeration,
        /// without listing the whole directory.
        /// </summary>
        public static bool IsDirectoryEmpty(string path)
        {
            IEnumerable<string> items = Directory.EnumerateFileSystemEntries(path);
            using (IEnumerator<string> en = items.GetEnumerator())
            {
                return !en.MoveNext();
            }
        }

        CheckBox finishActionChk;
        bool canClose;

        /// <summary>
        /// Starts the finish program without waiting when its check box is ticked, then closes the
        /// form unless updating.
        /// </summary>
        private void nextButtonClicked()
        {
            if(finishAction != null && finishActionChk.Checked){
                runPlugin(Path.Combine(destPath, (string)finishAction["program"]), (string)finishAction["arguments"], false);
            }
            if(!update){
                Close();
            }
        }

        /// <summary>
        /// On options, an existing non-empty folder is refused unless it equals the last install
        /// folder, so installing over the previous location is allowed.
        /// </summary>
        private void nextButton_Click(object sender, EventArgs e)
        {
            if(curPageId == "finish"){
                nextButtonClicked();
                return;
            }
            if(curPageId == "options"){
                string dstDir = Path.GetFullPath(curDestFolder);
                if(System.IO.Directory.Exists(dstDir) && !IsDirectoryEmpty(dstDir) && dstDir != Install.GetLastInstallDir()){
                    MessageBox.Show((string)cfg["dirAlreadyExists"], (string)cfg["head"], MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
            showPage(++curPage);
        }

        private void backButton_Click(object sender, EventArgs e)
        {
            if(curPage > 0){
                showPage(--curPage);
            }
        }

        /// <summary>
        /// Only user-initiated closes are intercepted: before the finish page the cancel question
        /// is asked and the window stays open, and a Yes moves to the finish page or stops the
        /// install instead of closing.
        /// </summary>
        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason != CloseReason.UserClosing){
                return;
            }
            if(!canClose){
                confirmCancel();
                e.Cancel = true;
            }
        }

        /// <summary>
        /// The wizard starts when the form loads.
        /// </summary>
        private void Main_Load(object sender, EventArgs e)
        {
            startWizard();
        }
    }
}
