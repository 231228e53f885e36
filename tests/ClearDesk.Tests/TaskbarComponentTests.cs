using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ClearDesk;
using Xunit;

namespace ClearDesk.Tests
{
    // Transparent-taskbar component. Ensure's success paths call Remember → Program.Log,
    // which Mono cannot load, so only its other branches are driven.
    [Collection("Statics")]
    public class TaskbarComponentTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "cd-" + Guid.NewGuid().ToString("N"));
        readonly Func<string, string> hash = TaskbarComponent.HashFile;
        static readonly byte[] Exe = Encoding.UTF8.GetBytes("helper 1.0.0"), Hooks = Encoding.UTF8.GetBytes("hooks");

        public TaskbarComponentTests() { Directory.CreateDirectory(root); }
        public void Dispose()
        {
            TaskbarComponent.HashFile = hash;
            TaskbarComponent.SignatureOk = null; TaskbarComponent.BusyRetries = 4; TaskbarComponent.BusyDelayMs = 250;
            try { Directory.Delete(root, true); } catch { }
        }

        static string Sha(byte[] b) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
        // "<sha256 lowercase>  <name>" lines, as the build writes them.
        static string Lines(byte[] exe) { return Sha(exe) + "  TranslucentTB.exe\n" + Sha(Hooks) + "  ExplorerHooks.dll\n"; }

        string Dir(string name, params (string, byte[])[] files)
        {
            string d = Path.Combine(root, name);
            Directory.CreateDirectory(d);
            foreach (var f in files) File.WriteAllBytes(Path.Combine(d, f.Item1), f.Item2);
            return d;
        }

        // Laid out as the build's ZipDirectory makes taskbar-factory.zip.
        string FactoryZip(byte[] exe, string manifest)
        {
            string src = Dir("factory-src", ("TranslucentTB.exe", exe), ("ExplorerHooks.dll", Hooks),
                ("verified.sha256", Encoding.UTF8.GetBytes(manifest)), ("version.txt", Encoding.UTF8.GetBytes("1.0.0\n")));
            string zip = Path.Combine(root, ComponentPack.FactoryFile);
            System.IO.Compression.ZipFile.CreateFromDirectory(src, zip);
            return zip;
        }

        [Fact]
        public void FactoryZipMatchingTheEmbeddedManifestRepairsTheFolderAndKeepsUserFiles()
        {
            string zip = FactoryZip(Exe, Lines(Exe));
            var pack = ComponentPack.Build(Lines(Exe) + "version: 1.0.0\n", zip);
            Assert.Equal(zip, pack.Origin);
            Assert.True(pack.SelfCheck());
            Assert.Equal("1.0.0", pack.Version);

            string dir = Dir("taskbar", ("TranslucentTB.exe", Encoding.UTF8.GetBytes("tampered")), ("version.txt", Encoding.UTF8.GetBytes("mine")));
            var before = TaskbarComponent.Verify(dir, pack);
            // The first failing file decides; all are listed.
            Assert.Equal("TB-03", before.Code);
            Assert.Equal("TranslucentTB.exe", before.File);
            Assert.Equal("出厂副本", before.Source);
            Assert.Equal(new[] { ComponentState.Mismatch, ComponentState.Missing }, before.Files.Select(f => f.State).ToArray());

            string how;
            Assert.True(TaskbarComponent.Repair(dir, null, pack, out how));
            Assert.Contains("taskbar-factory.zip", how);
            Assert.Equal("TB-00", TaskbarComponent.Verify(dir, pack).Code);
            // version.txt is in the zip but not in the manifest: the user's copy is left alone.
            Assert.Equal("mine", File.ReadAllText(Path.Combine(dir, "version.txt")));
            Assert.DoesNotContain(Directory.GetFiles(dir), f => f.Contains(".new-") || f.Contains(".bad-"));
        }

        [Fact]
        public void PackFallsBackToTheManifestAloneAndSaysWhy()
        {
            Assert.Null(ComponentPack.Build(null, null));
            Assert.Null(ComponentPack.Build("not a manifest\nversion: 1.0.0", null));

            // The manifest the build really embeds.
            string embedded;
            using (var s = typeof(ComponentPack).Assembly.GetManifestResourceStream(ComponentPack.AnchorResource))
            using (var r = new StreamReader(s)) embedded = r.ReadToEnd();
            var only = ComponentPack.Build(embedded, Path.Combine(root, "absent.zip"));
            Assert.Contains("仅清单（没有 taskbar-factory.zip）", only.Origin);
            Assert.Equal("1.0.0.0", only.Version);
            Assert.Contains(only.Manifest, kv => kv.Value == "TranslucentTB.exe" && kv.Key.Length == 64);
            Assert.False(only.SelfCheck());

            // Refused: a zip whose exe fails its own manifest, one for another manifest, a non-zip.
            string tampered = FactoryZip(Encoding.UTF8.GetBytes("other"), Lines(Exe));
            Assert.Contains("与本版本的清单不符", ComponentPack.Build(Lines(Exe), tampered).Origin);
            Assert.Contains("与本版本的清单不符", ComponentPack.Build(Lines(Encoding.UTF8.GetBytes("v2")), tampered).Origin);
            File.WriteAllText(tampered, "garbage");
            Assert.Contains("与本版本的清单不符", ComponentPack.Build(Lines(Exe), tampered).Origin);
        }

        [Fact]
        public void ManifestLinesThatCouldEscapeTheFolderOrAreMalformedRejectTheWholeList()
        {
            string h = Sha(Exe);
            ComponentState st;
            var ok = TaskbarComponent.ParseManifest(new[] { "\uFEFF" + h + "  a.exe\r", "", "  ", h.ToUpperInvariant() + "  b.dll" }, out st);
            Assert.Equal(new[] { "a.exe", "b.dll" }, ok.Select(kv => kv.Value));
            foreach (var bad in new[] { h + "  ", h + " a.exe", h.Substring(1) + "  a.exe", h + "  sub/a.exe", h + "  ..\\a.exe", h + "  C:a.exe" })
            {
                Assert.Null(TaskbarComponent.ParseManifest(new[] { h + "  ok.exe", bad }, out st));
                Assert.Equal(ComponentState.Invalid, st);
            }
            Assert.Null(TaskbarComponent.ParseManifest(new[] { "", "\r" }, out st));
            Assert.Equal(ComponentState.Invalid, st);
        }

        [Fact]
        public void FolderVerdictsWithoutAPackAndALockedFileIsBusyAfterItsRetries()
        {
            string dir = Dir("taskbar");
            Assert.Equal("TB-01", TaskbarComponent.Verify(dir).Code);
            File.WriteAllText(Path.Combine(dir, "verified.sha256"), "junk");
            Assert.Equal("TB-05", TaskbarComponent.Verify(dir).Code);
            File.WriteAllText(Path.Combine(dir, "verified.sha256"), Lines(Exe));
            Assert.Equal("TB-02", TaskbarComponent.Verify(dir).Code);

            File.WriteAllBytes(Path.Combine(dir, "TranslucentTB.exe"), Exe);
            File.WriteAllBytes(Path.Combine(dir, "ExplorerHooks.dll"), Hooks);
            Assert.Equal("TB-00", TaskbarComponent.Verify(dir).Code);

            int calls = 0;
            TaskbarComponent.HashFile = p => { calls++; throw new IOException("in use"); };
            TaskbarComponent.BusyRetries = 1; TaskbarComponent.BusyDelayMs = 0;
            Assert.Equal("TB-04", TaskbarComponent.Verify(dir).Code);
            Assert.Equal(4, calls);   // two files, two attempts each
        }

        [Fact]
        public void RepairUsesOnlyABackupThatStillVerifies()
        {
            var pack = ComponentPack.Build(Lines(Exe), null);   // manifest only: no factory files
            string dir = Dir("taskbar", ("TranslucentTB.exe", Encoding.UTF8.GetBytes("tampered")));
            string cache = Dir("taskbar-good", ("TranslucentTB.exe", Encoding.UTF8.GetBytes("also bad")), ("ExplorerHooks.dll", Hooks));
            string how;
            Assert.False(TaskbarComponent.Repair(dir, cache, pack, out how));
            Assert.Equal("没有可用的完好备份", how);
            Assert.Equal("tampered", File.ReadAllText(Path.Combine(dir, "TranslucentTB.exe")));

            File.WriteAllBytes(Path.Combine(cache, "TranslucentTB.exe"), Exe);
            Assert.True(TaskbarComponent.Repair(dir, cache, pack, out how));
            Assert.Equal("已从备份还原组件", how);
            Assert.Equal("TB-00", TaskbarComponent.Verify(dir, pack).Code);
        }

        [Fact]
        public void EnsureLeavesABusyFolderAloneAndAllowsAnUnverifiedHelperOnlyWhenSignedAndSameVersion()
        {
            string locked = Dir("locked", ("TranslucentTB.exe", Encoding.UTF8.GetBytes("tampered")), ("ExplorerHooks.dll", Hooks));
            var factory = ComponentPack.Build(Lines(Exe), FactoryZip(Exe, Lines(Exe)));
            string note;
            TaskbarComponent.HashFile = p => { throw new IOException("in use"); };
            TaskbarComponent.BusyRetries = 0;
            Assert.Equal("TB-04", TaskbarComponent.Ensure(locked, null, factory, false, null, out note).Code);
            Assert.Equal("tampered", File.ReadAllText(Path.Combine(locked, "TranslucentTB.exe")));
            TaskbarComponent.HashFile = hash;

            // A real PE (with a file version) stands in for a re-signed helper.
            string dir = Dir("taskbar", ("ExplorerHooks.dll", Hooks)), exe = Path.Combine(dir, "TranslucentTB.exe");
            File.Copy(typeof(ComponentPack).Assembly.Location, exe);
            string ver = TaskbarComponent.FileVer(exe);
            Assert.NotEqual("", ver);
            Func<string, ComponentPack> pack = v => ComponentPack.Build(Lines(Exe) + "version: " + v, null);

            TaskbarComponent.SignatureOk = (path, signer) => true;
            Assert.Equal("TB-03", TaskbarComponent.Ensure(dir, null, pack(ver), false, null, out note).Code);
            var allowed = TaskbarComponent.Ensure(dir, null, pack(ver), true, null, out note);
            Assert.Equal("TB-09", allowed.Code);
            Assert.True(allowed.UnverifiedAllowed);
            Assert.Contains("签名有效", note);

            Assert.Equal("TB-03", TaskbarComponent.Ensure(dir, null, pack("1.0.0"), true, null, out note).Code);
            Assert.Contains("与出厂版本 1.0.0 不同", note);

            TaskbarComponent.SignatureOk = (path, signer) => false;
            Assert.Equal("TB-03", TaskbarComponent.Ensure(dir, null, pack(ver), true, null, out note).Code);
            Assert.Contains("签名：", note);
        }
    }
}
