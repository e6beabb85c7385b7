/*
 * Drives the installer end to end under xUnit. Each test builds a package from stubs/sample with
 * pack, opens it with setupFile.init, and steps MainForm along by clicking its private buttons
 * through reflection while pumping the message loop. The constructor points HOME at a fresh temp
 * folder and puts the stubs folder first on PATH, so programs the installer launches resolve from
 * stubs first and the shortcuts and logs checked below land under temp. Dispose removes that
 * folder and the test registry key and resets MainForm.update. The environment and the static
 * state in setupFile and MainForm are shared by the whole process, so the assembly attribute turns
 * off parallel runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Install.Tests
{
    public class WizardTests : IDisposable
    {
        /// <summary>
        /// Matches the appRegKey that pack writes into every package, so Dispose can delete
        /// whatever the installer registered.
        /// </summary>
        const string regKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\InstallTestsApp";
        static readonly string stubs = findStubs();
        /// <summary>
        /// A fresh GUID per test instance keeps each test's folder apart from those of other tests
        /// and earlier runs.
        /// </summary>
        readonly string temp = Path.Combine(Path.GetTempPath(), "install-tests-" + Guid.NewGuid().ToString("N"));
        readonly string dest;
        MainForm form;

        public WizardTests()
        {
            dest = Path.Combine(temp, "app");
            Directory.CreateDirectory(temp);
            // Makes the installer's per-user output go under temp, e.g. the Start Menu shortcuts
            // read in the install test.
            Environment.SetEnvironmentVariable("HOME", temp);
            // xUnit builds a new instance for every test while the environment lasts for the whole
            // process, so the check stops stubs from being prefixed again each time.
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(stubs)){
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            }
        }

        public void Dispose()
        {
            if (form != null){
                form.Dispose();
            }
            // update is static, so a test that sets it would otherwise carry update mode into
            // later tests.
            MainForm.update = false;
            // false: no error when a test never created the key.
            Registry.LocalMachine.DeleteSubKeyTree(regKey, false);
            Directory.Delete(temp, true);
        }

        /// <summary>
        /// Walks up parent folders from the test output folder until one contains stubs/sample.
        /// </summary>
        static string findStubs()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "sample"))){
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return Path.Combine(dir, "stubs");
        }

        /// <summary>
        /// Packs a copy of stubs/sample, installing into dest under its own registry key, with
        /// the changes a test makes to its settings and files.
        /// </summary>
        string pack(Action<JObject> edit = null, Action<string> files = null)
        {
            string src = Path.Combine(temp, "src");
            foreach (string file in Directory.GetFiles(Path.Combine(stubs, "sample"), "*", SearchOption.AllDirectories))
            {
                // Substring keeps the path relative to sample, leading separator included, so
                // concatenating rebuilds the same layout under src.
                string copy = src + file.Substring(Path.Combine(stubs, "sample").Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            JObject setup = JObject.Parse(File.ReadAllText(Path.Combine(src, "setup.json")));
            // Points the package at the test's key and folder, so installs touch only what Dispose
            // removes.
            setup["appRegKey"] = "InstallTestsApp";
            setup["defaultInstallFolder"] = dest;
            if (edit != null){
                edit(setup);
            }
            File.WriteAllText(Path.Combine(src, "setup.json"), setup.ToString());
            // Runs after setup.json is saved, so a files hook works on a source folder whose
            // settings are already final.
            if (files != null){
                files(src);
            }
            string pkg = Path.Combine(temp, "setup.pkg");
            // WaitForExit makes sure setup.pkg is fully written before its path is returned; src
            // is deleted just after.
            Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(stubs, "pack.py") + "\" \"" + src + "\" \"" + pkg + "\"") { UseShellExecute = false }).WaitForExit();
            Directory.Delete(src, true);
            return pkg;
        }

        static JObject page(JObject setup, string id)
        {
            // Finds a wizard page in the setup JSON by its id; throws if no page has that id.
            return (JObject)setup["pages"].First(p => (string)p["id"] == id);
        }

        void open(string pkg)
        {
            Assert.True(setupFile.init(pkg));
            form = new MainForm();
            form.Show();
        }

        T field<T>(string name)
        {
            // Reads a private instance field of the open form; T must match the field's type or
            // the cast throws.
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        string pageId { get { return field<string>("curPageId"); } }

        void click(string button)
        {
            field<Button>(button).PerformClick();
            // DoEvents lets queued UI work from the click run before the test reads the page.
            Application.DoEvents();
        }

        static bool waitFor(Func<bool> done)
        {
            // Polls up to 600 times at 50 ms, about 30 seconds, pumping messages so a background
            // install can update the form.
            for (int i = 0; i < 600 && !done(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            // Calls done once more so the result is right even when the loop ends on its count.
            return done();
        }

        IEnumerable<Control> controls(Control parent)
        {
            // Depth-first flattening of the whole control tree, so assertions can find text on
            // nested labels.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(controls(c)));
        }

        void recordInstall(string folder)
        {
            // Writes only InstallLocation, the value GetLastInstallDir reads.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(regKey))
            {
                key.SetValue("InstallLocation", folder);
            }
        }

        [Fact]
        public void StartReadsThePackageAndRefusesOtherFiles()
        {
            string pkg = pack();
            Assert.True(setupFile.init(pkg));
            Assert.Equal("Sample App Setup", (string)setupFile.json["setupTitle"]);
            Assert.Equal(File.ReadAllBytes(Path.Combine(stubs, "sample", "custom", "license.rtf")), setupFile.getFile("custom\\license.rtf"));
            string notPackage = Path.Combine(temp, "notes.txt");
            File.WriteAllText(notPackage, "no package here");
            // A plain text file has no valid length trailer, so init returns false.
            Assert.False(setupFile.init(notPackage));
        }

        [Fact]
        public void PagesStepForwardAndBackAndNextNeedsTheLicenceAccepted()
        {
            open(pack());
            Assert.Equal("wellcome", pageId);
            click("nextButton");
            Assert.Equal("eula", pageId);
            click("nextButton");
            Assert.Equal("options", pageId);
            click("nextButton");
            Assert.Equal("ready", pageId);
            click("backButton");
            Assert.Equal("options", pageId);
            click("backButton");
            Assert.Equal("eula", pageId);
            // Checking the last radio button on the eula page must disable Next.
            controls(form).OfType<RadioButton>().Last().Checked = true;
            Assert.False(field<Button>("nextButton").Enabled);
        }

        [Fact]
        public void InstallCopiesFilesRegistersAndRunsTheSteps()
        {
            // Adds a second Start menu item and a 5000-byte file; with the 265 bytes of the
            // sample's other installed files that makes 5265 bytes, consistent with the
            // EstimatedSize of 5 checked below.
            open(pack(setup => ((JArray)setup["startMenu"]["items"]).Add(new JObject { ["title"] = "Configure", ["program"] = "postinstall.sh" }),
                src => File.WriteAllBytes(Path.Combine(src, "bin", "big.dat"), new byte[5000])));
            // Four clicks: wellcome, eula, options, ready, and the last one starts the install.
            for (int i = 0; i < 4; i++)
            {
                click("nextButton");
            }
            Assert.True(waitFor(() => pageId == "finish"));
            Assert.Contains(controls(form), c => c.Text == "Sample App has been installed.");
            Assert.True(File.Exists(Path.Combine(dest, "bin", "data.txt")));
            Assert.True(File.Exists(Path.Combine(dest, "readme.txt")));
            // readme-old.txt is installed under the name readme.txt, win8-only.txt is left out by
            // a rule, and custom\ files stay in the package.
            Assert.False(File.Exists(Path.Combine(dest, "readme-old.txt")));
            Assert.False(File.Exists(Path.Combine(dest, "win8-only.txt")));
            Assert.False(Directory.Exists(Path.Combine(dest, "custom")));
            // installed.txt is not among the package's files, so its presence shows a post-install
            // step ran.
            Assert.True(File.Exists(Path.Combine(dest, "installed.txt")));
            // Start Menu sits under HOME, which the constructor pointed at temp.
            string link = Path.Combine(temp, "Start Menu", "Programs", "Sample App", "Sample App.lnk");
            Assert.Contains("Target=" + Path.Combine(dest, "app.sh"), File.ReadAllLines(link));
            Assert.Contains("Target=" + Path.Combine(dest, "postinstall.sh"), File.ReadAllLines(Path.Combine(Path.GetDirectoryName(link), "Configure.lnk")));
            JObject uninstall = JObject.Parse(File.ReadAllText(Path.Combine(dest, "uninstall.json")));
            Assert.Equal(dest, (string)uninstall["destPath"]);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regKey))
            {
                Assert.Equal(dest, key.GetValue("InstallLocation"));
                Assert.Equal(5, key.GetValue("EstimatedSize"));
            }
            // Next on the finish page launches the installed app, which writes started.txt.
            click("nextButton");
            Assert.True(waitFor(() => File.Exists(Path.Combine(dest, "started.txt"))));
        }

        [Fact]
        public void FailingStepRollsTheFolderBack()
        {
            // A postinstall.sh that only echoes makes the post-install step fail, after which the
            // folder must be gone.
            string pkg = pack(null, src => File.WriteAllText(Path.Combine(src, "postinstall.sh"), "echo broken\n"));
            recordInstall(dest);
            Assert.True(setupFile.init(pkg));
            MainForm.update = true;
            form = new MainForm();
            // startWizard with update set runs without showing the form, into the folder
            // recordInstall wrote.
            form.startWizard();
            Assert.False(Directory.Exists(dest));
            Assert.Contains(controls(form), c => c.Text == "Sample App was not installed.");
        }

        [Fact]
        public void UpdateInstallsIntoTheRecordedFolderOrDoesNothing()
        {
            string pkg = pack();
            string[] args = { pkg, "/update" };
            recordInstall(dest);
            // Runs the installer's Main as if it were launched with the package path and /update.
            typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { args });
            Assert.True(File.Exists(Path.Combine(dest, "readme.txt")));
            Assert.True(waitFor(() => File.Exists(Path.Combine(dest, "started.txt"))));
            Registry.LocalMachine.DeleteSubKeyTree(regKey);
            Directory.Delete(dest, true);
            // With no registry record, the same update call must install nothing.
            typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { args });
            Assert.False(Directory.Exists(dest));
        }

        [Fact]
        public void ServiceStepCallsTheServiceTool()
        {
            string pkg = pack(setup =>
            {
                JArray steps = (JArray)page(setup, "installing")["postInstall"];
                // Drops the first step, so steps[0] is then the service step that is copied into a
                // driver step with an empty group and no description.
                steps[0].Remove();
                JObject driver = (JObject)steps[0].DeepClone();
                driver["name"] = "SampleDrv";
                driver["binpath"] = "system32\\drivers\\sample.sys";
                driver["group"] = "";
                driver["start"] = "auto";
                driver.Remove("description");
                steps.Add(driver);
            });
            recordInstall(dest);
            Assert.True(setupFile.init(pkg));
            MainForm.update = true;
            form = new MainForm();
            form.startWizard();
            // Lines logged by the service tool on PATH: the service step gives create and
            // description lines, the copy with an empty group and no description gives one create
            // line without group=, and its binpath stays as given while app.sh is joined to dest.
            Assert.Equal(new[] {
                "create SampleSvc type= own start= demand error= normal binpath= " + Path.Combine(dest, "app.sh") + " displayname= Sample Service group= SampleGroup",
                "description SampleSvc Sample App service",
                "create SampleDrv type= own start= auto error= normal binpath= system32\\drivers\\sample.sys displayname= Sample Service"
            }, File.ReadAllLines(Path.Combine(temp, "services.txt")));
        }

        [Fact]
        public void SpaceTextUsesDecimalUnits()
        {
            form = new MainForm();
            MethodInfo spaceStr = typeof(MainForm).GetMethod("spaceStr", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<ulong, string> text = v => (string)spaceStr.Invoke(form, new object[] { v });
            // 1000 still shows in bytes; 1500 / 1000 = 1.5KB and 2,345,678 / 1,000,000 = 2.3MB,
            // with one decimal shown.
            Assert.Equal("1000B", text(1000));
            Assert.Equal("1.5KB", text(1500));
            Assert.Equal("2.3MB", text(2345678));
            Assert.Equal("1.2GB", text(1234567890));
        }

        [Fact]
        public void OnlyTheRulesForThisSystemShapeTheInstallList()
        {
            // A Windows 8 or later rule that ignores app.sh; app.sh still being listed shows the
            // rule did not apply on this system.
            open(pack(setup => page(setup, "options")["if_ge_win8"] = new JArray(new JObject { ["ignore"] = "app.sh" })));
            click("nextButton");
            click("nextButton");
            JObject[] list = field<JObject[]>("installFilesList");
            // Ordinal sorting makes the comparison independent of list order and culture.
            Assert.Equal(new[] { "app.sh", "bin\\data.txt", "postinstall.sh", "readme.txt" }, list.Select(f => (string)f["name"]).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(new FileInfo(Path.Combine(stubs, "sample", "readme-old.txt")).Length, (long)list.First(f => (string)f["name"] == "readme.txt")["size"]);
            // The sum of the four listed entries' sizes.
            Assert.Equal(265UL, field<ulong>("installFilesSize"));
        }

        [Fact]
        public void DeleteDirectoryTreeReportsEachFileAndLeavesNothing()
        {
            Directory.CreateDirectory(Path.Combine(dest, "a", "b"));
            string[] files = { Path.Combine(dest, "top.txt"), Path.Combine(dest, "a", "mid.txt"), Path.Combine(dest, "a", "b", "deep.txt") };
            foreach (string file in files)
            {
                File.WriteAllText(file, file);
            }
            // A read-only file checks that deleteDirectoryTree forces deletion.
            File.SetAttributes(files[2], FileAttributes.ReadOnly);
            List<string> deleted = new List<string>();
            Install.deleteDirectoryTree(dest, deleted.Add);
            // Both lists are sorted because GetFiles gives no fixed order.
            Assert.Equal(files.OrderBy(f => f), deleted.OrderBy(f => f));
            Assert.False(Directory.Exists(dest));
        }

        [Fact]
        public void LastInstallDirComesFromTheRegistry()
        {
            Assert.True(setupFile.init(pack()));
            // No key yet, so the result is the empty string.
            Assert.Equal("", Install.GetLastInstallDir());
            recordInstall(dest);
            Assert.Equal(dest, Install.GetLastInstallDir());
        }

        [Fact]
        public void ProgramCarriesNewtonsoftJsonForItsResolver()
        {
            using (Stream stream = typeof(MainForm).Assembly.GetManifestResourceStream("Install.Newtonsoft.Json.dll"))
            {
                byte[] data = new BinaryReader(stream).ReadBytes((int)stream.Length);
                // Loading the embedded bytes proves the resource is a complete Newtonsoft.Json
                // assembly.
                Assert.Equal("Newtonsoft.Json", Assembly.Load(data).GetName().Name);
            }
        }
    }
}
