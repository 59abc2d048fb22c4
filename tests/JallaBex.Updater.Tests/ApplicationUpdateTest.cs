/*
 * Installs an App into a temporary directory and publishes an update package for it into the
 * application's update directory. It then runs ApplicationUpdate in an isolated AppDomain and
 * checks what ended up on disk. The package is a zip holding a script assembly compiled at test
 * time from Script, plus one entry per file to place. Install must run before Publish, because the
 * package is written under a path taken from the application. Dispose removes the whole directory
 * after each test.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using JallaBex.Support;
using JallaBex.Updater.Model;
using Microsoft.CSharp;
using Xunit;
using Version = JallaBex.Updater.Model.Version;

namespace JallaBex.Updater.Tests
{
    /// <summary>
    /// The apply step behind the signature check: a package in Updates/ holding App.Updater.dll (an
    /// IUpdateScript) and the files it places, run in its own AppDomain as ApplicationUpdater does.
    /// </summary>
    public class ApplicationUpdateTest : IDisposable
    {
        // C# 5, so that the framework's own compiler builds it too. The script places every file
        // of the package through a SingleFileOperation (which backs up what it replaces) and
        // enlists in the ambient transaction, which rolls the operations back when it aborts.
        private const string Script = @"
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Transactions;
using JallaBex.Updater; using JallaBex.Updater.Model; using JallaBex.Updater.Operations;
public class Place : SingleFileOperation {
    private readonly PackageEntry entry;
    public Place(string path, PackageEntry entry) : base(path) { this.entry = entry; }
    public override void Execute() { CreateBackup(); Directory.CreateDirectory(Path.GetDirectoryName(path)); entry.CopyTo(path, true); }
}
public class Undo : IEnlistmentNotification {
    public readonly List<Place> Done = new List<Place>();
    public void Prepare(PreparingEnlistment e) { e.Prepared(); }
    public void Commit(Enlistment e) { e.Done(); }
    public void Rollback(Enlistment e) { Done.ForEach(op => op.Rollback()); e.Done(); }
    public void InDoubt(Enlistment e) { e.Done(); }
}
public class AppScript : IUpdateScript {
    public List<PackageEntry> Files { get; set; }
    public void Upgrade(Application application, JallaBex.Updater.Model.Version oldVersion, JallaBex.Updater.Model.Version newVersion) {
        var undo = new Undo();
        Transaction.Current.EnlistVolatile(undo, EnlistmentOptions.None);
        foreach (var file in Files) {
            var place = new Place(Path.Combine(application.GetDirectory(), file.FullName), file);
            place.Execute();
            undo.Done.Add(place);
        }
        File.AppendAllText(Path.Combine(application.GetDirectory(), ""upgrades.txt""), application.Name + "" "" + oldVersion + "" -> "" + newVersion);
        if (Files.Any(file => file.Name == ""fail.txt"")) throw new InvalidOperationException(""script failed"");
    }
}";

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own directory under
        /// the temp folder.
        /// </summary>
        private readonly string directory = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(directory, true);
        }

        private Application Install()
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "App.exe"), "old exe");
            // Version 1.0 is the old version the script logs, and the tests expect the
            // application's directory to be this one.
            return new Application { Name = "App", Location = Path.Combine(directory, "App.exe"), Url = "https://download.jallabex.example/App.xml", Version = new Version(1, 0) };
        }

        private Bundle Publish(Application application, params string[] files)
        {
            // 1.1.0 is the new version the script logs after the arrow.
            var bundle = new Bundle
            {
                Name = "App",
                Version = new Version(1, 1, 0),
                Package = new Package { Name = "App", DownloadUrl = "https://download.jallabex.example/App-Binaries-1.1.0.zip" }
            };

            using (var archive = ZipFile.Open(bundle.Package.GetFile(application.GetUpdateDirectory()), ZipArchiveMode.Create))
            {
                using (var stream = archive.CreateEntry("App.Updater.dll").Open())
                {
                    var bytes = CompileScript();
                    stream.Write(bytes, 0, bytes.Length);
                }
                // Each entry holds "new " followed by its own name, so "lib/New.dll" must read
                // "new lib/New.dll" once placed inside a lib subdirectory.
                foreach (var file in files)
                    using (var writer = new StreamWriter(archive.CreateEntry(file).Open()))
                        writer.Write("new " + file);
            }
            return bundle;
        }

        private static byte[] CompileScript()
        {
            // GetTempFileName creates an empty file that the compiler overwrites. The bytes are
            // then read back and the file deleted, so only the zip keeps the assembly.
            var output = Path.GetTempFileName();
            // The script is compiled against the updater assembly, which supplies IUpdateScript
            // and the operations, together with log4net's assembly. A compile error fails the test
            // with every error listed.
            var parameters = new CompilerParameters(new[] { "System.dll", "System.Core.dll", "System.Transactions.dll", "System.IO.Compression.dll", typeof(IUpdateScript).Assembly.Location, typeof(log4net.ILog).Assembly.Location }, output);
            using (var compiler = new CSharpCodeProvider())
            {
                var result = compiler.CompileAssemblyFromSource(parameters, Script);
                Assert.False(result.Errors.HasErrors, string.Join("\n", result.Errors.Cast<CompilerError>()));
            }
            var bytes = File.ReadAllBytes(output);
            File.Delete(output);
            return bytes;
        }

        private static void Execute(Application application, Bundle bundle)
        {
            // The isolated domain reuses the current domain's setup information, so it starts from
            // the same base settings as the test.
            Isolation.RunIsolated<ApplicationUpdate>("App", AppDomain.CurrentDomain.SetupInformation, update => update.Execute(application, bundle));
        }

        [Fact]
        public void ScriptRunsWithTheVersionsAndPlacesThePackageFiles()
        {
            var application = Install();
            var bundle = Publish(application, "App.exe", "lib/New.dll");

            Execute(application, bundle);

            Assert.Equal("new App.exe", File.ReadAllText(Path.Combine(directory, "App.exe")));
            Assert.Equal("new lib/New.dll", File.ReadAllText(Path.Combine(directory, "lib", "New.dll")));
            // The log line is the name, the old version, an arrow and the new version: "App 1.0 ->
            // 1.1.0".
            Assert.Equal("App 1.0 -> 1.1.0", File.ReadAllText(Path.Combine(directory, "upgrades.txt")));
        }

        [Fact]
        public void FailingScriptRollsBackThePlacedFiles()
        {
            var application = Install();
            // fail.txt makes the script throw after it has placed all three files and written its
            // log, so the rollback has to undo every placement.
            var bundle = Publish(application, "App.exe", "lib/New.dll", "fail.txt");

            // ThrowsAny accepts whatever exception type comes back from the other domain. The
            // script's message is looked for in ToString, which includes inner exceptions.
            var error = Assert.ThrowsAny<Exception>(() => Execute(application, bundle));

            Assert.Contains("script failed", error.ToString());
            // App.exe is expected back from its backup, while files that did not exist before must
            // be gone.
            Assert.Equal("old exe", File.ReadAllText(Path.Combine(directory, "App.exe")));
            Assert.False(File.Exists(Path.Combine(directory, "lib", "New.dll")));
            Assert.False(File.Exists(Path.Combine(directory, "fail.txt")));
        }
    }
}
