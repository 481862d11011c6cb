/*
 * Tests XmlInstaller against a real folder: each test builds the installer context the way the
 * host does, runs Install, Uninstall or Install then Rollback, and reads back the launch file
 * (exe.xml or dll.xml) and the add-on's backup from the FSX folder under a temporary root. The
 * constructor points XDG_CONFIG_HOME at that root before any installer runs, and Dispose deletes
 * it. Tests that expect no change assert that the FSX folder holds no files at all.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace LaunchUpdater.Tests
{
    // One class, so that no two tests run at once: each points XDG_CONFIG_HOME, Mono's
    // ApplicationData, at a folder of its own.
    public class XmlInstallerTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own random root.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string fsx;

        public XmlInstallerTests()
        {
            // Created up front, so an empty folder can stand for "no launch file yet" in the tests
            // that check nothing was written.
            fsx = Path.Combine(root, "Microsoft", "FSX");
            Directory.CreateDirectory(fsx);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        }

        /// <summary>
        /// Recursive, so the launch files and backups written inside go too.
        /// </summary>
        public void Dispose() => Directory.Delete(root, true);

        // The context as the host builds it, with the values' case kept.
        static XmlInstaller Installer(string target, string name, string path = null)
        {
            // Parameters are set afterwards rather than passed as arguments, so the values keep
            // their case, as in the host.
            var installer = new XmlInstaller { Context = new InstallContext(null, new[] { "LogtoConsole=true" }) };
            // A null leaves the parameter out entirely, which lets the theory model a missing
            // target or name.
            if (target != null) installer.Context.Parameters["target"] = target;
            if (name != null) installer.Context.Parameters["name"] = name;
            if (path != null) installer.Context.Parameters["path"] = path;
            return installer;
        }

        string PathOf(string file) => Path.Combine(fsx, file);
        XDocument Load(string file) => XDocument.Load(PathOf(file));
        /// <summary>
        /// Reads each entry's Name child; an entry without one yields null through the explicit
        /// cast.
        /// </summary>
        static string[] Names(XDocument xd) => xd.Root.Elements("Launch.Addon").Select(e => (string)e.Element("Name")).ToArray();

        static string Entry(string name, string disabled, string path) =>
            $"<Launch.Addon><Name>{name}</Name><Disabled>{disabled}</Disabled><ManualLoad>False</ManualLoad><Path>{path}</Path></Launch.Addon>";

        void Write(string file, string entries) => File.WriteAllText(PathOf(file),
            "<?xml version=\"1.0\" encoding=\"Windows-1252\"?>\n<SimBase.Document Type=\"Launch\" version=\"1,0\">" +
            "<Descr>Launch</Descr><Filename>exe.xml</Filename><Disabled>False</Disabled>" + entries + "</SimBase.Document>");

        [Fact]
        public void InstallCreatesFileWithEntryAndBackup()
        {
            Installer("exe", "MyAddon", "/opt/café/run.exe").Install(new Hashtable());

            var xd = Load("exe.xml");
            Assert.Equal("exe.xml", (string)xd.Root.Element("Filename"));
            Assert.Equal("False", (string)xd.Root.Element("Disabled"));
            var entry = xd.Root.Elements("Launch.Addon").Single();
            Assert.Equal(new[] { "Name", "Disabled", "ManualLoad", "Path" }, entry.Elements().Select(e => e.Name.LocalName));
            Assert.Equal(new[] { "MyAddon", "False", "False", "/opt/café/run.exe" }, entry.Elements().Select(e => e.Value));
            // UTF-8 would have stored é as two bytes, neither of them 0xE9.
            Assert.Contains((byte)0xE9, File.ReadAllBytes(PathOf("exe.xml"))); // é in Windows-1252
            Assert.Empty(Names(Load("MyAddon_exe.xml"))); // the backup is of the skeleton
        }

        [Fact]
        public void UninstallRemovesEntryAndWritesBackup()
        {
            Write("exe.xml", Entry("Other", "False", "a.exe") + Entry("MyAddon", "False", "b.exe"));
            Installer("exe", "MyAddon").Uninstall(null);
            Assert.Equal(new[] { "Other" }, Names(Load("exe.xml")));
            // The backup is taken before removal, so it keeps both entries in their original
            // order.
            Assert.Equal(new[] { "Other", "MyAddon" }, Names(Load("MyAddon_exe.xml")));
        }

        [Fact]
        public void RollbackAfterInstallRemovesEntry()
        {
            var state = new Hashtable();
            var installer = Installer("exe", "MyAddon", "b.exe");
            installer.Install(state);
            installer.Rollback(state);
            // Rollback leaves the file in place with no entries rather than deleting it.
            Assert.Empty(Names(Load("exe.xml")));
        }

        [Theory]
        [InlineData(null, "MyAddon")]
        [InlineData("com", "MyAddon")]
        [InlineData("exe", null)]
        public void BadParametersChangeNoFile(string target, string name)
        {
            // A missing target, an unknown target and a missing name must each stop the installer
            // before it writes the launch file or a backup.
            Installer(target, name, "b.exe").Install(new Hashtable());
            Assert.Empty(Directory.GetFiles(fsx));
        }

        [Fact]
        public void DllTargetWritesDllXml()
        {
            // Upper-case "DLL" still selects dll.xml, so the target is matched without regard to
            // case.
            Installer("DLL", "MyAddon", "b.dll").Install(new Hashtable());
            Assert.Equal("dll.xml", (string)Load("dll.xml").Root.Element("Filename"));
            Assert.True(File.Exists(PathOf("MyAddon_dll.xml")));
            Assert.False(File.Exists(PathOf("exe.xml")));
        }

        [Fact]
        public void InstallReenablesExistingEntryAndAddsNoSecond()
        {
            Write("exe.xml", Entry("MyAddon", "True", "old.exe"));
            // The second run checks repeat installs: one entry stays, Disabled is reset to False
            // and the old path wins over the new one.
            for (int run = 0; run < 2; run++)
            {
                Installer("exe", "MyAddon", "new.exe").Install(new Hashtable());
                var entry = Load("exe.xml").Root.Elements("Launch.Addon").Single();
                Assert.Equal("False", (string)entry.Element("Disabled"));
                Assert.Equal("old.exe", (string)entry.Element("Path"));
            }
        }

        [Fact]
        public void NameWithBothQuotesIsFoundOnUninstall()
        {
            // Holds both an apostrophe and a double quote, so a lookup by name must cope with
            // either character.
            const string name = "Bob's \"Addon\"";
            Installer("exe", name, "b.exe").Install(new Hashtable());
            Assert.Equal(new[] { name }, Names(Load("exe.xml")));
            Installer("exe", name).Uninstall(null);
            Assert.Empty(Names(Load("exe.xml")));
        }

        [Fact]
        public void UninstallWithoutFileCreatesNone()
        {
            // With no launch file present, uninstalling writes neither a launch file nor a backup.
            Installer("exe", "MyAddon").Uninstall(null);
            Assert.Empty(Directory.GetFiles(fsx));
        }
    }
}
