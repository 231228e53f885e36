/*
 * Runs network-free self-checks of the online update feature and reports each one through a
 * caller-supplied check(bool, string) callback instead of throwing. Rules covers version ordering,
 * manifest parsing and signing, the client against substituted fetch and stream hooks, source
 * ordering and package staging, then hands over to ApplyRules for the apply, rollback and
 * crash-recovery steps on scratch folders. Run drives the settings window and update dialog, with
 * a fresh ECDSA key exposed through an environment variable and the shared settings saved and
 * restored around it. UpdateClient's static hooks are process-wide, so each block that sets them
 * resets them in a finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ClearDesk {
  static class V210Tests {
  /// <summary>
  /// Creates a throw-away ECDSA P-256 key in CNG and returns the public half as a Base64
  /// EccPublicBlob, the same text form the tests pass as a public key to Verify, VerifyManifest,
  /// Check and the environment variable. The caller owns the returned key and disposes it.
  /// </summary>
  static System.Security.Cryptography.CngKey NewKey(out string pub) {
    var prm = new System.Security.Cryptography.CngKeyCreationParameters { ExportPolicy = System.Security.Cryptography.CngExportPolicies.AllowPlaintextExport };
    var key = System.Security.Cryptography.CngKey.Create(System.Security.Cryptography.CngAlgorithm.ECDsaP256, null, prm);
    pub = Convert.ToBase64String(key.Export(System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob));
    return key;
  }
  /// <summary>
  /// Signs with SHA-256 and returns the signature as Base64. The ECDsaCng wrapper is disposed after
  /// each call, while the CngKey itself stays with the caller.
  /// </summary>
  static string Sign(System.Security.Cryptography.CngKey key, byte[] data) {
    using (var ec = new System.Security.Cryptography.ECDsaCng(key))
      return Convert.ToBase64String(ec.SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA256));
  }
  /// <summary>
  /// Signs the UTF-8 bytes of SignedPayload(). It must run after every signed field has its final
  /// value: a later change to version, size, hash, file name, updateUrl or mirrors makes
  /// VerifyManifest fail (see the Tamper checks and the re-signing in Run).
  /// </summary>
  static void SignManifest(UpdateManifest m, System.Security.Cryptography.CngKey key) {
    m.Signature = Sign(key, Encoding.UTF8.GetBytes(m.SignedPayload()));
  }
  /// <summary>
  /// Builds a manifest whose Size and Sha256 describe the given zip bytes exactly, so downloads of
  /// those bytes pass both checks. File is relative to SourceUrl and Alias names the fixed "latest"
  /// package path.
  /// </summary>
  static UpdateManifest Manifest(string version, byte[] zip, System.Security.Cryptography.CngKey key) {
    var m = new UpdateManifest {
      Latest = version, Date = "2026-11-01", FileName = "ClearDesk-" + version + ".zip",
      File = "downloads/ClearDesk-" + version + ".zip", Alias = "downloads/ClearDesk-latest.zip",
      Size = zip.Length, Sha256 = UpdateCrypto.Sha256Hex(zip), SourceUrl = "http://t.test/versions.json"
    };
    // Without a key the signature is set to non-empty text that no key produced, so the manifest
    // looks signed but never verifies.
    if (key != null) SignManifest(m, key); else m.Signature = "x";
    return m;
  }
  /// <summary>
  /// Serialises with the lower-case field names of versions.json so UpdateManifest.Parse and the
  /// fake fetchers can read it back. Mirrors and Changes go out as arrays; Signed, NotifyOnly and
  /// SourceUrl are not written.
  /// </summary>
  static string ToJson(UpdateManifest m) {
    var d = new Dictionary<string, object> {
      { "latest", m.Latest }, { "date", m.Date }, { "filename", m.FileName }, { "file", m.File },
      { "alias", m.Alias }, { "size", m.Size }, { "sha256", m.Sha256 }, { "notes", m.Notes },
      { "github", m.Github }, { "signature", m.Signature }, { "updateUrl", m.UpdateUrl },
      { "mirrors", m.Mirrors.ToArray() }, { "changes", m.Changes.ToArray() }
    };
    return new JavaScriptSerializer().Serialize(d);
  }
  /// <summary>
  /// Makes a uniquely named folder under the temp path, using the first 8 hex digits of a new GUID.
  /// Every caller deletes it in a finally block.
  /// </summary>
  static string Scratch() {
    var d = Path.Combine(Path.GetTempPath(), "cleardesk-v210-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    Directory.CreateDirectory(d); return d;
  }
  /// <summary>
  /// Takes a forward-slash relative path, creates any missing parent folders and writes UTF-8
  /// without a byte-order mark. That way the file bytes are exactly the text bytes, and the same
  /// text in stage and target gives the same hash.
  /// </summary>
  static void Put(string root, string rel, string text) {
    var p = Path.Combine(root, rel.Replace('/', '\\'));
    Directory.CreateDirectory(Path.GetDirectoryName(p));
    File.WriteAllText(p, text, new UTF8Encoding(false));
  }
  /// <summary>
  /// Returns null for a missing file, so assertions can test both content and absence with one
  /// call.
  /// </summary>
  static string Get(string root, string rel) {
    var p = Path.Combine(root, rel.Replace('/', '\\'));
    return File.Exists(p) ? File.ReadAllText(p) : null;
  }
  /// <summary>
  /// Writes SHA256SUMS.txt from the files on disk: lines of "hash  path" with two spaces, sorted
  /// ordinally by path, CRLF line ends and a final CRLF. Only the listed paths are included, so
  /// files left out (user data in the fixture) are not part of the release.
  /// </summary>
  static void WriteSums(string dir, params string[] rels) {
    var lines = rels.OrderBy(r => r, StringComparer.Ordinal).Select(r => UpdateCrypto.Sha256Hex(Path.Combine(dir, r.Replace('/', '\\'))) + "  " + r);
    File.WriteAllText(Path.Combine(dir, "SHA256SUMS.txt"), string.Join("\r\n", lines) + "\r\n", new UTF8Encoding(false));
  }
  /// <summary>
  /// Builds a package zip in memory. prefix sets the top folder, backslash rewrites entry names,
  /// sums adds SHA256SUMS.txt, tamperAfterSums rewrites entry contents after the list is made, and
  /// extraEntry adds one unlisted entry.
  /// </summary>
  static byte[] BuildZip(string prefix, Dictionary<string, byte[]> files, bool backslash = false,
    bool sums = true, Func<string, byte[], byte[]> tamperAfterSums = null, string extraEntry = null) {
    // Works on a copy so that adding SHA256SUMS.txt leaves the caller's dictionary unchanged.
    var all = new Dictionary<string, byte[]>(files);
    // The checksum list is built from the untouched payload. The tamper hook changes
    // entries only afterwards and never the list itself, so a tampered entry no longer matches its
    // listed hash.
    if (sums) all["SHA256SUMS.txt"] = Encoding.UTF8.GetBytes(string.Join("\r\n", files.Keys.OrderBy(k => k, StringComparer.Ordinal)
      .Select(k => UpdateCrypto.Sha256Hex(files[k]) + "  " + k)) + "\r\n");
    // leaveOpen is true because the archive writes its central directory only when it is disposed,
    // so ToArray must run after the using block and on a stream that is still open.
    var ms = new MemoryStream();
    using (var za = new ZipArchive(ms, ZipArchiveMode.Create, true)) {
      foreach (var kv in all) {
        var name = prefix + kv.Key;
        if (backslash) name = name.Replace('/', '\\');
        var e = za.CreateEntry(name);
        // The hook is never applied to SHA256SUMS.txt. Example: with a hook that returns "evil"
        // for source/a.cs, the list still holds the hash of the original text, so staging must
        // detect the mismatch.
        var data = (tamperAfterSums != null && kv.Key != "SHA256SUMS.txt") ? tamperAfterSums(kv.Key, kv.Value) : kv.Value;
        using (var s = e.Open()) { s.Write(data, 0, data.Length); }
      }
      // The extra entry name is used as given, without the prefix and without a checksum line. Its
      // content is the single byte 65 ('A'). The tests use it for a zip-slip path and for an
      // unlisted file.
      if (extraEntry != null) { using (var s = za.CreateEntry(extraEntry).Open()) s.WriteByte(65); }
    }
    return ms.ToArray();
  }
  /// <summary>
  /// Four entries, including one nested folder per file group. ClearDesk.exe starts with "MZ" and
  /// the tag makes each payload distinct; the not-a-program test replaces these bytes with plain
  /// text.
  /// </summary>
  static Dictionary<string, byte[]> Payload(string tag) {
    return new Dictionary<string, byte[]> {
      { "ClearDesk.exe", Encoding.ASCII.GetBytes("MZ-" + tag) },
      { "ClearDesk.exe.config", Encoding.ASCII.GetBytes("<cfg/>") },
      { "taskbar/verified.sha256", Encoding.ASCII.GetBytes("x " + tag) },
      { "source/a.cs", Encoding.UTF8.GetBytes("class A{} // " + tag) }
    };
  }
  /// <summary>
  /// Any exception counts as a refusal, so these checks prove only that something threw, not which
  /// error it was.
  /// </summary>
  static bool Throws(Action a) { try { a(); return false; } catch { return true; } }

  // ----- rules (no network) -----

  public static void Rules(Action<bool, string> check) {
    // Filled by NewKey further down and reused by every signature check in this method.
    string pub;

    // Version comparison (semantic).
    check(UpdateVersion.Compare("2.1.0", "2.0.9") > 0 && UpdateVersion.Compare("2.0.9", "2.1.0") < 0 && UpdateVersion.Compare("2.1.0", "2.1.0") == 0, "update: 2.1.0 is newer than 2.0.9");
    // Components compare as numbers. A plain string comparison would put "2.1.10" before "2.1.9"
    // because '1' sorts before '9'.
    check(UpdateVersion.IsNewer("2.1.10", "2.1.9") && !UpdateVersion.IsNewer("2.1.9", "2.1.10"), "update: versions compare numerically (2.1.10 > 2.1.9)");
    check(UpdateVersion.Compare("v2.1.0", "2.1.0") == 0 && UpdateVersion.Compare("2.1", "2.1.0") == 0 && UpdateVersion.IsNewer("2.1.0.1", "2.1.0"), "update: v prefix, missing patch and 4th number");
    // A pre-release ranks below its release. Numeric identifiers compare as numbers (beta.10 is
    // above beta.2), and text identifiers compare as text ("rc" is above "beta").
    check(UpdateVersion.IsNewer("2.1.0", "2.1.0-beta.1") && !UpdateVersion.IsNewer("2.1.0-beta.1", "2.1.0")
      && UpdateVersion.IsNewer("2.1.0-beta.2", "2.1.0-beta.1") && UpdateVersion.IsNewer("2.1.0-beta.10", "2.1.0-beta.2")
      && UpdateVersion.IsNewer("2.1.0-rc", "2.1.0-beta"), "update: pre-release ordering follows semver");
    // Each input must give false rather than an exception: text that is not a version, an empty or
    // null value, trailing text after a version, a component too large for an integer, and a
    // current version that cannot be read.
    check(!UpdateVersion.IsNewer("abc", "2.1.0") && !UpdateVersion.IsNewer("", "2.1.0") && !UpdateVersion.IsNewer("2.1.1; rm -rf", "2.1.0")
      && !UpdateVersion.IsNewer("99999999999.1", "2.1.0") && !UpdateVersion.IsNewer("2.1.1", "garbage") && !UpdateVersion.IsNewer(null, "2.1.0"),
      "update: garbage version text is never 'newer'");
    check(!UpdateVersion.IsNewer("2.1.0", "2.1.0") && !UpdateVersion.IsNewer("2.0.8", "2.1.0") && UpdateVersion.IsNewer("3.0.0", "2.99.99"), "update: equal and older versions are not offered");
    // Text after "+" plays no part in ordering, so "2.1.0+a" and "2.1.0+b" compare equal.
    check(UpdateVersion.IsNewer("2.1.0+build.7", "2.0.9") && UpdateVersion.Compare("2.1.0+a", "2.1.0+b") == 0, "update: build metadata is ignored");

    // The manifest shape and content currently on the server (versions.json).
    var live = "{\n  \"latest\": \"2.0.9\",\n  \"date\": \"2026-10-24\",\n  \"filename\": \"ClearDesk-2.0.9.zip\",\n" +
      "  \"file\": \"downloads/ClearDesk-2.0.9.zip\",\n  \"alias\": \"downloads/ClearDesk-latest.zip\",\n" +
      "  \"size\": 6156947,\n  \"sha256\": \"BAF3B5BA7EAC7721B86E34EAD227817AB851E8780392CBFFB4698B4DB1988F2D\",\n" +
      "  \"notes\": \"release-notes/2.0.9.html\",\n  \"github\": \"https://github.com/example-org/ClearDesk/releases\"\n}";
    // The server file has no signature or mirrors fields. The check below expects an empty
    // Signature, an empty Mirrors list, and a hash converted to lower case.
    var lm = UpdateManifest.Parse(live);
    check(lm.Latest == "2.0.9" && lm.Size == 6156947 && lm.Sha256 == "baf3b5ba7eac7721b86e34ead227817ab851e8780392cbffb4698b4db1988f2d" && lm.FileName == "ClearDesk-2.0.9.zip" && lm.Signature == "" && lm.Mirrors.Count == 0,
      "update: the existing server versions.json parses (unsigned)");
    // ValidateInstallable returns null when the manifest can be installed and a message otherwise.
    // Here the message must mention the signature.
    check(lm.ValidateInstallable() != null && lm.ValidateInstallable().Contains("签名"), "update: an unsigned manifest is not installable");

    // Robust parsing: no crash on unexpected JSON.
    var bad = false;
    // Each input must throw: empty text, non-JSON, a version that is not a version, a JSON array
    // instead of an object, and valid JSON preceded by 300,000 spaces.
    foreach (var t in new[] { "", "not json", "{\"latest\":\"nope\"}", "[1,2]", new string(' ', 300000) + "{}" }) {
      if (!Throws(delegate { UpdateManifest.Parse(t); })) bad = true;
    }
    check(!bad, "update: malformed / oversized manifests are rejected");
    // Extra / missing fields are tolerated where optional.
    var m2 = UpdateManifest.Parse("{\"latest\":\"2.1.1\",\"size\":\"123\",\"sha256\":\"" + new string('a', 64) + "\",\"filename\":\"ClearDesk-2.1.1.zip\",\"file\":\"downloads/ClearDesk-2.1.1.zip\",\"signature\":\"s\",\"mirrors\":[\"http://a.test/\",\"http://b.test/\"],\"changes\":[\"x\",\"y\"],\"updateUrl\":\"https://cleardesk.test/\"}");
    check(m2.Size == 123 && m2.Mirrors.Count == 2 && m2.Changes.Count == 2 && m2.UpdateUrl == "https://cleardesk.test/" && m2.ValidateInstallable() == null, "update: optional mirrors / changes / updateUrl fields parse");
    // After JSON unescaping the file name is ..\evil.zip, a path that climbs out of the download
    // folder.
    var unsafeName = UpdateManifest.Parse("{\"latest\":\"2.1.1\",\"size\":10,\"sha256\":\"" + new string('a', 64) + "\",\"filename\":\"..\\\\evil.zip\",\"file\":\"x\",\"signature\":\"s\"}");
    check(unsafeName.ValidateInstallable() != null, "update: path-like package file names are refused");
    // The same object is reused and each step repairs the previous fault, so exactly one field is
    // wrong at each check.
    unsafeName.FileName = "ClearDesk-2.1.1.zip"; unsafeName.Sha256 = "zz";
    check(unsafeName.ValidateInstallable() != null, "update: invalid sha256 text is refused");
    // 262144001 is one byte more than 250 × 1024 × 1024. The test expects a package that large to
    // be refused.
    unsafeName.Sha256 = new string('a', 64); unsafeName.Size = 262144001;
    check(unsafeName.ValidateInstallable() != null, "update: absurd package sizes are refused");

    // SHA-256 and ECDSA.
    check(UpdateCrypto.Sha256Hex(Encoding.ASCII.GetBytes("abc")) == "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", "update: SHA-256 known-answer test");

    string otherPub;
    // Two keys are created. The second is used only for its public half, otherPub, which must not
    // verify signatures made by goodKey. Both are disposed by the using statements.
    using (var goodKey = NewKey(out pub))
    using (NewKey(out otherPub)) {
      var data = Encoding.UTF8.GetBytes("hello");
      var sig = Sign(goodKey, data);
      check(UpdateCrypto.Verify(data, sig, pub), "update: ECDSA P-256 signature verifies");
      check(!UpdateCrypto.Verify(Encoding.UTF8.GetBytes("hellp"), sig, pub), "update: a changed payload fails verification");
      check(!UpdateCrypto.Verify(data, sig, otherPub), "update: a signature from another key fails");
      // Malformed inputs must return false without throwing, because no Throws wraps this call. An
      // exception here would end Rules early. The inputs are an empty or non-Base64 signature, 10
      // zero bytes (wrong length), an empty key, "AAAA" (three bytes, not a key blob) and null
      // data.
      check(!UpdateCrypto.Verify(data, "", pub) && !UpdateCrypto.Verify(data, "!!notbase64!!", pub) && !UpdateCrypto.Verify(data, Convert.ToBase64String(new byte[10]), pub)
        && !UpdateCrypto.Verify(data, sig, "") && !UpdateCrypto.Verify(data, sig, "AAAA") && !UpdateCrypto.Verify(null, sig, pub),
        "update: empty / garbage signatures and keys never verify (and never throw)");
      // 64 bytes is the length of a raw P-256 signature, so only the content can cause the
      // rejection.
      var zeros = new byte[64];
      check(!UpdateCrypto.Verify(data, Convert.ToBase64String(zeros), pub), "update: an all-zero signature is rejected");

      // Manifest signing.
      var m = Manifest("2.1.1", Encoding.ASCII.GetBytes("zip-bytes"), goodKey);
      check(UpdateCrypto.VerifyManifest(m, pub), "update: a signed manifest verifies");
      // Rebuilds the same manifest, copies m's signature onto it, applies one change and reports
      // whether the signature still verifies. The copy is needed because each fresh ECDSA
      // signature differs even for the same payload.
      bool Tamper(Action<UpdateManifest> mod) { var c = Manifest("2.1.1", Encoding.ASCII.GetBytes("zip-bytes"), goodKey); c.Signature = m.Signature; mod(c); return UpdateCrypto.VerifyManifest(c, pub); }
      // Each of these fields is expected to be part of SignedPayload(), so changing any one of
      // them must break verification.
      check(!Tamper(delegate(UpdateManifest c) { c.Latest = "2.1.2"; }) && !Tamper(delegate(UpdateManifest c) { c.Size = c.Size + 1; }) && !Tamper(delegate(UpdateManifest c) { c.Sha256 = new string('b', 64); })
        && !Tamper(delegate(UpdateManifest c) { c.FileName = "ClearDesk-9.zip"; }) && !Tamper(delegate(UpdateManifest c) { c.UpdateUrl = "http://evil.test/"; })
        && !Tamper(delegate(UpdateManifest c) { c.Mirrors.Add("http://evil.test/"); }),
        "update: changing version, size, hash, file name, updateUrl or mirrors invalidates the signature");
      // These fields are expected to be outside the signed payload, so the copied signature must
      // still verify after all four are changed.
      check(Tamper(delegate(UpdateManifest c) { c.Changes.Add("anything"); c.Notes = "n"; c.Date = "x"; c.Github = "g"; }),
        "update: notes / changes / dates are presentation only (not signed)");
      // Round-trips through JSON first, so the stripped-signature case goes through the same
      // parser the client uses.
      var m3 = UpdateManifest.Parse(ToJson(m));
      m3.Signature = "";
      check(!UpdateCrypto.VerifyManifest(m3, pub), "update: a manifest with the signature stripped is rejected");

      // The embedded production public key.
      using (var blob = System.Security.Cryptography.CngKey.Import(Convert.FromBase64String("RUNTMSAAAABM7tuR0WUUI+/B2R/V3/kCEm/rLcabmF3gByC0rWLjvLthn7PQSJCT8jRBzc0ywEPvu4+tV7PW6X2/qIvVBIEh"), System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob)) {
        check(blob.Algorithm == System.Security.Cryptography.CngAlgorithm.ECDsaP256, "update: the embedded production public key is a valid ECDSA P-256 key");
      }
      // The manifest m was signed with a throw-away key, so it must fail against the embedded key.
      check(!UpdateCrypto.VerifyManifest(m, "RUNTMSAAAABM7tuR0WUUI+/B2R/V3/kCEm/rLcabmF3gByC0rWLjvLthn7PQSJCT8jRBzc0ywEPvu4+tV7PW6X2/qIvVBIEh"), "update: a manifest signed with a throw-away key is rejected by the production key");

      // The client against fake sources: retry next, sign everything, GitHub fallback.
      var good = Manifest("2.1.1", Encoding.ASCII.GetBytes("z1"), goodKey);
      good.Changes.Add("c1");
      var goodJson = ToJson(good);
      var evil = Manifest("9.9.9", Encoding.ASCII.GetBytes("z2"), goodKey);
      // The size is changed after signing, so this manifest is well-formed but its signature no
      // longer matches.
      evil.Size = evil.Size + 5;
      var evilJson = ToJson(evil);
      var calls = new List<string>();
      // Routes requests by substring, and the order of the tests matters: "dead" is checked first.
      // A null reply stands for an unreachable source. Every URL is recorded so the GitHub
      // fallback can be seen in calls.
      UpdateClient.TextFetcher = delegate(string url) {
        calls.Add(url);
        if (url.Contains("dead")) return null;
        if (url.Contains("evil")) return evilJson;
        if (url.Contains("unsigned")) return live;
        if (url.Contains("good")) return goodJson;
        if (url.Contains("api.github.com")) return null;
        return null;
      };
      try {
        // The arguments are the running version, the ordered source list, whether to fall back to
        // GitHub, and the public key. Here the first source returns null and the second returns
        // the good manifest.
        var r1 = UpdateClient.Check("2.1.0", new[] { "http://dead.test/versions.json", "http://good.test/versions.json" }, false, pub);
        check(r1.Completed && r1.Newer && r1.Manifest.Latest == "2.1.1" && r1.Manifest.Signed && r1.Source.Contains("good.test") && r1.Manifest.Changes[0] == "c1",
          "update: an unreachable source falls through to the next one");
        // The tampered source comes first. The result must come from the good source, and the log
        // must record the bad signature.
        var r2 = UpdateClient.Check("2.1.0", new[] { "http://evil.test/versions.json", "http://good.test/versions.json" }, false, pub);
        check(r2.Completed && r2.Manifest.Latest == "2.1.1" && r2.Log.Any(l => l.Contains("签名无效")),
          "update: a tampered manifest is skipped (never trusted) and the next source is used");
        var r2b = UpdateClient.Check("2.1.0", new[] { "http://evil.test/versions.json" }, false, pub);
        check(!r2b.Completed && r2b.Error.Contains("签名"), "update: only a tampered manifest → no update, clear error");
        var r3 = UpdateClient.Check("2.1.0", new[] { "http://unsigned.test/versions.json" }, false, pub);
        check(!r3.Completed && r3.Error.Contains("没有签名"), "update: an unsigned manifest is refused");
        // The server's version equals the running one, so the check completes with Newer false
        // instead of reporting an error.
        var r4 = UpdateClient.Check("2.1.1", new[] { "http://good.test/versions.json" }, false, pub);
        check(r4.Completed && !r4.Newer, "update: same version → up to date");
        // With fallback enabled and every source returning null, the check fails, and calls shows
        // that api.github.com was still requested.
        var r5 = UpdateClient.Check("2.1.0", new[] { "http://dead.test/versions.json" }, true, pub);
        check(!r5.Completed && r5.Error.Length > 0 && calls.Any(c => c.Contains("api.github.com")), "update: all sources down and GitHub down → error, GitHub was tried as the fallback");
      } finally { UpdateClient.TextFetcher = null; }

      // The GitHub fallback parser: release metadata is not signed, so it is notify-only by construction.
      var gh = "{\"tag_name\":\"v2.1.1\",\"html_url\":\"https://github.com/example-org/ClearDesk/releases/tag/v2.1.1\",\"body\":\"- fix\",\"published_at\":\"2026-11-02T10:00:00Z\",\"assets\":[{\"name\":\"ClearDesk-2.1.1.zip\",\"browser_download_url\":\"https://github.com/x/ClearDesk-2.1.1.zip\"}]}";
      // Release metadata is mapped into a manifest. "v2.1.1" becomes 2.1.1, and published_at is
      // cut to its date part.
      var g1 = UpdateClient.FromGithub(gh, pub);
      check(g1.NotifyOnly && !g1.Signed && g1.Latest == "2.1.1" && g1.Date == "2026-11-02" && g1.PageUrl.Contains("releases/tag") && g1.ValidateInstallable() != null,
        "update: a GitHub release without a signed manifest is notify-only, never installable");
      // …unless the release also carries a signed versions.json, it then becomes a normal signed update.
      var withAsset = Manifest("2.1.1", Encoding.ASCII.GetBytes("gh-zip"), goodKey);
      withAsset.File = ""; withAsset.Alias = "";
      var assetJson = ToJson(withAsset);
      var gh2 = "{\"tag_name\":\"v2.1.1\",\"html_url\":\"https://github.com/r\",\"assets\":[{\"name\":\"versions.json\",\"browser_download_url\":\"https://github.com/x/versions.json\"},{\"name\":\"ClearDesk-2.1.1.zip\",\"browser_download_url\":\"https://github.com/x/ClearDesk-2.1.1.zip\"}]}";
      // Every URL ending in versions.json returns the signed manifest, including the release's
      // versions.json asset.
      UpdateClient.TextFetcher = (url) => url.EndsWith("versions.json") ? assetJson : null;
      try {
        var g2 = UpdateClient.FromGithub(gh2, pub);
        check(!g2.NotifyOnly && g2.Signed && g2.File == "https://github.com/x/ClearDesk-2.1.1.zip" && UpdateClient.DownloadUrls(g2, null).Contains("https://github.com/x/ClearDesk-2.1.1.zip"),
          "update: a GitHub release that carries a signed versions.json asset becomes installable");
      } finally { UpdateClient.TextFetcher = null; }
      // "{}" has no tag and "latest" is not a version, so both must throw.
      check(Throws(delegate { UpdateClient.FromGithub("{}", pub); }) && Throws(delegate { UpdateClient.FromGithub("{\"tag_name\":\"latest\"}", pub); }), "update: malformed GitHub responses are rejected");

      // Resume and verification against an in-memory byte stream.
      var zip = new byte[300000];
      new Random(7).NextBytes(zip);
      var du = Manifest("2.1.1", zip, goodKey);
      var dir = Scratch();
      try {
        var starts = new List<long>();
        // First request breaks off at 120 000 bytes, then a normal resume.
        UpdateClient.StreamOpener = delegate(string url, long start) {
          starts.Add(start);
          return new KeyValuePair<int, System.IO.Stream>(start > 0 ? 206 : 200, new Flaky(zip, (int)start, starts.Count == 1 ? 120000 : -1));
        };
        // Removes the wait between retries. The finally block restores it to 300.
        UpdateClient.RetryDelayMs = 0;
        var d1 = UpdateClient.Download(du, null, dir, null, CancellationToken.None);
        // starts[1] == 120000 shows that the client resumed from the bytes it had already saved.
        // The .part file must be gone after a verified finish.
        check(d1.Ok && File.ReadAllBytes(d1.Path).SequenceEqual(zip) && starts.Count >= 2 && starts[0] == 0 && starts[1] == 120000 && !File.Exists(d1.Path + ".part"),
          "update: an interrupted download resumes from the bytes already stored (Range) and verifies");
        File.Delete(d1.Path);
        // A server that ignores the Range header restarts from zero (status 200, full size).
        starts.Clear();
        // Always answers 200 from byte zero, whatever start was asked for. The first stream breaks
        // at 50,000 bytes, so the client has to discard its partial data and still end with an
        // exact copy.
        UpdateClient.StreamOpener = delegate(string url, long start) {
          starts.Add(start);
          return new KeyValuePair<int, System.IO.Stream>(200, new Flaky(zip, 0, starts.Count == 1 ? 50000 : -1));
        };
        var d1b = UpdateClient.Download(du, null, dir, null, CancellationToken.None);
        check(d1b.Ok && File.ReadAllBytes(d1b.Path).SequenceEqual(zip), "update: a server that ignores Range makes the client start over and still verify");
        // An already downloaded, correct package is not downloaded again.
        var d1c = UpdateClient.Download(du, null, dir, null, CancellationToken.None);
        check(d1c.Ok && starts.Count == 2, "update: an already downloaded, verified package is not downloaded again");
        File.Delete(d1b.Path);
        // A tampered package: verification fails and the bad file is removed.
        var corrupt = (byte[])zip.Clone(); corrupt[1000] ^= 0xFF;
        UpdateClient.StreamOpener = delegate(string url, long start) { return new KeyValuePair<int, System.IO.Stream>(start > 0 ? 206 : 200, new Flaky(corrupt, (int)start, -1)); };
        var d2 = UpdateClient.Download(du, null, dir, null, CancellationToken.None);
        check(!d2.Ok && d2.Error.Contains("SHA256") && !File.Exists(Path.Combine(dir, du.FileName)) && !File.Exists(Path.Combine(dir, du.FileName) + ".part"),
          "update: a package whose SHA-256 differs from the signed manifest is rejected and deleted");
        // Too much data (wrong size) is also rejected, even when streamed.
        var longer = zip.Concat(new byte[10]).ToArray();
        UpdateClient.StreamOpener = delegate(string url, long start) { return new KeyValuePair<int, System.IO.Stream>(start > 0 ? 206 : 200, new Flaky(longer, (int)start, -1)); };
        var d3 = UpdateClient.Download(du, null, dir, null, CancellationToken.None);
        check(!d3.Ok && !File.Exists(Path.Combine(dir, du.FileName)), "update: more data than the manifest's size is rejected");
        var shortZip = zip.Take(1000).ToArray();
        UpdateClient.StreamOpener = delegate(string url, long start) { return new KeyValuePair<int, System.IO.Stream>(start > 0 ? 206 : 200, new Flaky(shortZip, (int)start, -1)); };
        var d4 = UpdateClient.Download(du, null, dir, null, CancellationToken.None);
        check(!d4.Ok && !File.Exists(Path.Combine(dir, du.FileName)), "update: a short package (wrong size) is rejected");
        // A stale partial file that belongs to another release is discarded, then downloaded in full.
        var partOld = Path.Combine(dir, du.FileName) + ".part";
        File.WriteAllBytes(partOld, new byte[500]);
        File.WriteAllText(partOld + ".json", "{\"sha256\":\"other\",\"size\":1,\"url\":\"u\"}");
        starts.Clear();
        UpdateClient.StreamOpener = delegate(string url, long start) { starts.Add(start); return new KeyValuePair<int, System.IO.Stream>(start > 0 ? 206 : 200, new Flaky(zip, (int)start, -1)); };
        var d5 = UpdateClient.Download(du, null, dir, null, CancellationToken.None);
        check(d5.Ok && starts[0] == 0, "update: a leftover partial file that belongs to another release is discarded, not resumed");
        File.Delete(d5.Path);
        // Cancelling a download stops it promptly.
        var cts = new CancellationTokenSource(); cts.Cancel();
        var d6 = UpdateClient.Download(du, null, dir, null, cts.Token);
        check(!d6.Ok && d6.Error.Contains("取消"), "update: cancelling the download stops it");
        // A manifest that was never signed cannot be downloaded at all.
        var unsigned = Manifest("2.1.1", zip, null); unsigned.Signature = "";
        check(!UpdateClient.Download(unsigned, null, dir, null, CancellationToken.None).Ok, "update: the downloader refuses a manifest without a signature");
      } finally { UpdateClient.StreamOpener = null; UpdateClient.RetryDelayMs = 300; try { Directory.Delete(dir, true); } catch { } }
    }

    // Update sources (no network): normalisation, priority order, config file.
    check(UpdateSources.Normalize("http://a.test/") == "http://a.test/versions.json" && UpdateSources.Normalize("https://a.test") == "https://a.test/versions.json"
      && UpdateSources.Normalize("http://a.test/x/versions.json") == "http://a.test/x/versions.json" && UpdateSources.Normalize("http://a.test/app?x=1") == "http://a.test/app/versions.json",
      "update: source URLs are normalised to .../versions.json");
    // Only http and https pass. Other schemes, empty text, non-URLs and null all give null.
    check(UpdateSources.Normalize("ftp://a.test/") == null && UpdateSources.Normalize("javascript:alert(1)") == null && UpdateSources.Normalize("file:///c:/x.json") == null
      && UpdateSources.Normalize("") == null && UpdateSources.Normalize("not a url") == null && UpdateSources.Normalize(null) == null,
      "update: only http(s) sources are accepted");
    // Exactly one built-in default source is expected.
    check(UpdateSources.Defaults.Length == 1 && UpdateSources.Defaults[0] == "http://203.0.113.10/versions.json",
      "update: default source is the Alibaba Cloud server");
    // Trace of the order: the user setting user.test comes first. The config's copy of it is
    // dropped, leaving file.test. The redirect moved.test comes next, and its mirror duplicate is
    // dropped, leaving m1.test. The default comes last. That makes five entries.
    var order = UpdateSources.Resolve("http://user.test/", new UpdateConfig { Sources = { "http://file.test/versions.json", "http://user.test/versions.json" } },
      "https://moved.test/", new[] { "http://m1.test/", "https://moved.test/versions.json" });
    check(order[0] == "http://user.test/versions.json" && order[1] == "http://file.test/versions.json" && order[2] == "https://moved.test/versions.json"
      && order[3] == "http://m1.test/versions.json" && order.Last() == UpdateSources.Defaults[0] && order.Count == 5,
      "update: source order is user setting → config file → learned redirect → mirrors → built-in default (no duplicates)");
    // Empty or null inputs leave only the built-in default list.
    check(UpdateSources.Resolve("", null, "", null).SequenceEqual(UpdateSources.Defaults), "update: with nothing configured only the default source is used");
    var cfgDir = Scratch(); var cfgDir2 = Scratch();
    try {
      // The first file holds one valid and one javascript: source and turns GitHub off. The second
      // holds a single source and says nothing about GitHub.
      File.WriteAllText(Path.Combine(cfgDir, "update-source.json"), "{\"sources\":[\"https://a.test/\",\"javascript:x\"],\"github\":false}");
      File.WriteAllText(Path.Combine(cfgDir2, "update-source.json"), "{\"sources\":[\"https://b.test/\"]}");
      // Folders are tried in the order given and the first existing file wins. The invalid source
      // is dropped, and GithubFallback stays true when the file does not set it (cfg2).
      var cfg1 = UpdateSources.ReadConfig(new[] { cfgDir, cfgDir2 });
      var cfg2 = UpdateSources.ReadConfig(new[] { Path.Combine(cfgDir, "nope"), cfgDir2 });
      check(cfg1 != null && cfg1.Sources.Count == 1 && cfg1.Sources[0] == "https://a.test/versions.json" && cfg1.GithubFallback == false
        && cfg2.Sources[0] == "https://b.test/versions.json" && cfg2.GithubFallback,
        "update: update-source.json is read (data folder first, then install folder) and can disable the GitHub fallback");
      File.WriteAllText(Path.Combine(cfgDir, "update-source.json"), "{ broken");
      // Unreadable JSON gives null rather than an exception, so the caller can treat it as "no
      // config".
      check(UpdateSources.ReadConfig(new[] { cfgDir }) == null, "update: a broken update-source.json is ignored");
    } finally { try { Directory.Delete(cfgDir, true); Directory.Delete(cfgDir2, true); } catch { } }

    // Download URL resolution and ordering.
    check(UpdateClient.Resolve("http://h.test/a/versions.json", "downloads/x.zip") == "http://h.test/a/downloads/x.zip"
      && UpdateClient.Resolve("http://h.test/a/versions.json", "https://cdn.test/x.zip") == "https://cdn.test/x.zip"
      && UpdateClient.Resolve("http://h.test/a/versions.json", "javascript:1") == null && UpdateClient.Resolve("http://h.test/a/versions.json", "file:///c:/x.zip") == null
      && UpdateClient.Resolve("http://h.test/a/versions.json", "") == null, "update: download paths resolve relative to the manifest, only http(s)");
    // SourceUrl and File build the first URL. Mirrors and the configured sources are then combined
    // with both File and Alias, which is why x.test appears with the "latest" file name.
    var urls = UpdateClient.DownloadUrls(new UpdateManifest { Latest = "2.1.1", File = "downloads/ClearDesk-2.1.1.zip", Alias = "downloads/ClearDesk-latest.zip", SourceUrl = "http://old.test/versions.json", Mirrors = { "https://new.test/" } }, new[] { "http://x.test/versions.json" });
    check(urls[0] == "http://old.test/downloads/ClearDesk-2.1.1.zip" && urls.Contains("https://new.test/downloads/ClearDesk-2.1.1.zip") && urls.Contains("http://x.test/downloads/ClearDesk-latest.zip"),
      "update: download tries the serving source first, then mirrors and configured sources");

    // ----- package safety -----

    check(UpdatePackage.SafeRelative("a/b.txt") == "a/b.txt" && UpdatePackage.SafeRelative("a\\b.txt") == "a/b.txt" && UpdatePackage.SafeRelative("dir/") == "dir",
      "update: normal package paths are accepted (forward or back slashes)");
    // Every path in the list must give null: parent steps, rooted or drive paths, ":" stream
    // names, device names such as CON or NUL.txt, empty segments, a trailing dot or space, "."
    // segments, empty text and null.
    check(new[] { "../x", "..\\x", "a/../../x", "/etc/x", "C:\\x", "C:/x", "a/b:stream", "CON", "a/NUL.txt", "a//b", "x.", "a/ ", "", null, "a/./b" }.All(p => UpdatePackage.SafeRelative(p) == null),
      "update: zip-slip, rooted, drive, stream, device-name and empty paths are refused");
    // Returns the single top folder that holds ClearDesk.exe with a forward slash, or "" when the
    // exe sits at the zip root. A backslash entry gives the same result as a forward-slash one.
    check(UpdatePackage.FindPrefix(new[] { "ClearDesk-2.1.0/ClearDesk.exe", "ClearDesk-2.1.0/a.txt" }) == "ClearDesk-2.1.0/"
      && UpdatePackage.FindPrefix(new[] { "ClearDesk.exe", "x.txt" }) == "" && UpdatePackage.FindPrefix(new[] { "ClearDesk-2.1.0\\ClearDesk.exe" }) == "ClearDesk-2.1.0/",
      "update: payload root is found for a single top folder, a flat zip and backslash entries");
    // FindPrefix must throw when there is no exe, when two folders each hold one, and when the exe
    // sits two folders deep.
    check(Throws(delegate { UpdatePackage.FindPrefix(new[] { "readme.txt" }); }) && Throws(delegate { UpdatePackage.FindPrefix(new[] { "a/ClearDesk.exe", "b/ClearDesk.exe" }); })
      && Throws(delegate { UpdatePackage.FindPrefix(new[] { "a/b/ClearDesk.exe" }); }),
      "update: packages without / with several / with a deeply nested ClearDesk.exe are refused");

    var tmp = Scratch();
    try {
      // Writes the zip bytes to a file in tmp and returns its path, because Stage reads the
      // package from disk.
      Func<string, byte[], string> stage = delegate(string name, byte[] bytes) {
        var zp = Path.Combine(tmp, name + ".zip"); File.WriteAllBytes(zp, bytes); return zp;
      };
      // Normal package, nested folders included.
      var ok = UpdatePackage.Stage(stage("ok", BuildZip("ClearDesk-2.1.1/", Payload("n"), false)), Path.Combine(tmp, "s1"));
      check(ok.Files.Contains("ClearDesk.exe") && ok.Files.Contains("taskbar/verified.sha256") && File.Exists(Path.Combine(tmp, "s1", "taskbar", "verified.sha256")),
        "update: a normal package stages, nested folders included");
      // Backslash entries.
      var bs = UpdatePackage.Stage(stage("bs", BuildZip("ClearDesk-2.1.1/", Payload("n"), true)), Path.Combine(tmp, "s2"));
      check(File.Exists(Path.Combine(tmp, "s2", "source", "a.cs")), "update: a zip with backslash entries stages correctly");
      // A staged file changed after SHA256SUMS.txt was made → refused.
      check(Throws(delegate {
        // Only source/a.cs is rewritten, after its hash was listed, so one mismatch in one file is
        // enough to refuse the whole package.
        UpdatePackage.Stage(stage("tamper", BuildZip("ClearDesk-2.1.1/", Payload("n"), false, true, delegate(string k, byte[] v) { return k == "source/a.cs" ? Encoding.ASCII.GetBytes("evil") : v; })), Path.Combine(tmp, "s3"));
      }), "update: an entry changed after SHA256SUMS.txt was made is detected");
      // No SHA256SUMS.txt → refused.
      check(Throws(delegate {
        UpdatePackage.Stage(stage("nosums", BuildZip("ClearDesk-2.1.1/", Payload("n"), false, false)), Path.Combine(tmp, "s4"));
      }), "update: a package without SHA256SUMS.txt is refused");
      // Zip-slip entry: refused and nothing is written anywhere.
      check(Throws(delegate {
        // Worked path: s5/ClearDesk-2.1.1/../../evil.txt resolves to tmp/evil.txt, which is
        // exactly the file the check requires to be absent.
        UpdatePackage.Stage(stage("slip", BuildZip("ClearDesk-2.1.1/", Payload("n"), false, true, null, "ClearDesk-2.1.1/../../evil.txt")), Path.Combine(tmp, "s5"));
      }) && !File.Exists(Path.Combine(tmp, "evil.txt")),
        "update: a zip-slip entry is refused and nothing is written outside the staging folder");
      // A file that is not listed in SHA256SUMS.txt → refused.
      check(Throws(delegate {
        // The extra entry lies inside the payload folder but has no line in SHA256SUMS.txt.
        UpdatePackage.Stage(stage("extra", BuildZip("ClearDesk-2.1.1/", Payload("n"), false, true, null, "ClearDesk-2.1.1/unlisted.dll")), Path.Combine(tmp, "s6"));
      }), "update: a file not listed in SHA256SUMS.txt is refused");
      // Missing ClearDesk.exe → refused.
      var noExe = Payload("n"); noExe.Remove("ClearDesk.exe"); noExe["ClearDesk.exe.config"] = Encoding.ASCII.GetBytes("x");
      check(Throws(delegate {
        UpdatePackage.Stage(stage("noexe", BuildZip("ClearDesk-2.1.1/", noExe)), Path.Combine(tmp, "s7"));
      }), "update: a package without ClearDesk.exe is refused");
      // A file labelled ClearDesk.exe that is not a Windows program → refused.
      var notPe = Payload("n"); notPe["ClearDesk.exe"] = Encoding.ASCII.GetBytes("this is not an exe");
      check(Throws(delegate {
        UpdatePackage.Stage(stage("nope", BuildZip("ClearDesk-2.1.1/", notPe)), Path.Combine(tmp, "s8"));
      }), "update: a ClearDesk.exe that is not a Windows program is refused");
      // A corrupt zip is refused.
      File.WriteAllBytes(Path.Combine(tmp, "trunc.zip"), BuildZip("ClearDesk-2.1.1/", Payload("n")).Take(200).ToArray());
      check(Throws(delegate { UpdatePackage.Stage(Path.Combine(tmp, "trunc.zip"), Path.Combine(tmp, "s9")); }), "update: a truncated zip is refused");
    } finally { try { Directory.Delete(tmp, true); } catch { } }

    // The apply and rollback checks share the same callback and run after the package checks.
    ApplyRules(check);
  }

  // ----- the apply step and its rollback -----

  class Fx { public string Root; public string Stage; public string Target; public string Data; }

  /// <summary>
  /// Builds three folders under one root: an installed release in ClearDesk-2.1.0, a staged release
  /// in stage, and a data folder. The fixture is rebuilt for each scenario because Apply changes
  /// all three.
  /// </summary>
  static Fx Fixture() {
    var f = new Fx { Root = Scratch() };
    f.Stage = Path.Combine(f.Root, "stage");
    f.Target = Path.Combine(f.Root, "ClearDesk-2.1.0");
    f.Data = Path.Combine(f.Root, "data");
    // The installed (old) release: what the backup will later contain.
    Put(f.Target, "ClearDesk.exe", "MZ-OLD");
    Put(f.Target, "a.txt", "old a");
    Put(f.Target, "same.dll", "same");
    Put(f.Target, "old-only.txt", "gone soon");
    Put(f.Target, "sub/s.txt", "old sub");
    // User data that must survive untouched.
    Put(f.Target, "user-notes.txt", "mine");
    Put(f.Target, "update-source.json", "{\"sources\":[\"http://mine.test/\"]}");
    Put(f.Target, "preview-data/settings.json", "keep");
    // The install's checksum list names only release files, so the user files next to them are not
    // counted as part of the old release.
    WriteSums(f.Target, "ClearDesk.exe", "a.txt", "same.dll", "old-only.txt", "sub/s.txt");
    // The staged new release.
    Put(f.Stage, "ClearDesk.exe", "MZ-NEW");
    Put(f.Stage, "a.txt", "new a");
    Put(f.Stage, "same.dll", "same"); // unchanged → must be skipped
    Put(f.Stage, "newfile.txt", "brand new");
    Put(f.Stage, "sub/s.txt", "new sub");
    Put(f.Stage, "sub2/deep/n.txt", "deep"); // a new folder
    // Compared with the install, the stage changes three files, keeps same.dll, drops old-only.txt
    // and adds two files, one of them in a new nested folder.
    WriteSums(f.Stage, "ClearDesk.exe", "a.txt", "same.dll", "newfile.txt", "sub/s.txt", "sub2/deep/n.txt");
    Directory.CreateDirectory(f.Data);
    return f;
  }
  /// <summary>
  /// NoRestart keeps Apply from launching the program after the swap.
  /// </summary>
  static ApplyOptions Opts(Fx f) { return new ApplyOptions { Stage = f.Stage, Target = f.Target, Data = f.Data, FromVersion = "2.1.0", ToVersion = "2.1.1", NoRestart = true, WaitMs = 300 }; }
  /// <summary>
  /// True only when every release file still has its old content, the added files are absent, user
  /// data is intact and no *.cdold-* copy is left. same.dll is not checked here; the exe-failure
  /// case checks it separately.
  /// </summary>
  static bool Pristine(Fx f) {
    return Get(f.Target, "ClearDesk.exe") == "MZ-OLD" && Get(f.Target, "a.txt") == "old a" && Get(f.Target, "old-only.txt") == "gone soon"
      && Get(f.Target, "sub/s.txt") == "old sub" && Get(f.Target, "newfile.txt") == null && Get(f.Target, "sub2/deep/n.txt") == null
      && Get(f.Target, "user-notes.txt") == "mine" && !Directory.EnumerateFiles(f.Target, "*.cdold-*", SearchOption.AllDirectories).Any();
  }

  static void ApplyRules(Action<bool, string> check) {
    // ----- happy path: the package replaces the install, keeps user data, backs up the release -----
    var f = Fixture();
    try {
      // FailFor is called with each relative path that Apply replaces. Returning false lets the
      // replacement go ahead, so this hook only records the order.
      var replaceOrder = new List<string>();
      var o = Opts(f);
      o.FailFor = delegate(string rel) { replaceOrder.Add(rel); return false; };
      var r1 = UpdateApplier.Apply(o);
      check(r1.Ok && Get(f.Target, "ClearDesk.exe") == "MZ-NEW" && Get(f.Target, "a.txt") == "new a"
        && Get(f.Target, "newfile.txt") == "brand new" && Get(f.Target, "sub/s.txt") == "new sub" && Get(f.Target, "sub2/deep/n.txt") == "deep",
        "update apply: changed files are replaced, new files (incl. new folders) are added");
      check(Get(f.Target, "old-only.txt") == null, "update apply: a file that existed only in the old release (and was untouched) is removed");
      check(Get(f.Target, "user-notes.txt") == "mine" && Get(f.Target, "update-source.json").Contains("mine.test") && Get(f.Target, "preview-data/settings.json") == "keep",
        "update apply: files the user owns (notes, update-source.json, preview-data) are never touched");
      // same.dll must not appear at all. The exe must be the second-to-last replacement and the
      // checksum list the last, so the list describes the new release only after everything else
      // is in place.
      check(!replaceOrder.Contains("same.dll") && replaceOrder.IndexOf("ClearDesk.exe") == replaceOrder.Count - 2 && replaceOrder.Last() == "SHA256SUMS.txt",
        "update apply: unchanged files are skipped and ClearDesk.exe is replaced last (before the checksum list)");
      check(!Directory.EnumerateFiles(f.Target, "*.cdold-*", SearchOption.AllDirectories).Any() && !File.Exists(UpdateApplier.JournalPath(f.Data)) && !Directory.Exists(f.Stage),
        "update apply: no leftovers (old copies, journal, staging folder)");
      // Backups go to data/update/backup/<FromVersion>. The check expects replaced and removed
      // files there, and no copy of the unchanged same.dll.
      var backupDir = Path.Combine(f.Data, "update", "backup", "2.1.0");
      check(File.ReadAllText(Path.Combine(backupDir, "ClearDesk.exe")) == "MZ-OLD" && File.ReadAllText(Path.Combine(backupDir, "a.txt")) == "old a"
        && File.ReadAllText(Path.Combine(backupDir, "old-only.txt")) == "gone soon" && !File.Exists(Path.Combine(backupDir, "same.dll")),
        "update apply: replaced and removed files are backed up under update\\backup\\<old version>");
      check(Get(f.Data, "update-result.json").Contains("\"ok\":true") && Get(f.Target, "SHA256SUMS.txt").Contains("newfile.txt"), "update apply: result file written, checksum list updated");
    } finally { try { Directory.Delete(f.Root, true); } catch { } }

    // ----- a failure while swapping the executable rolls everything back byte for byte -----
    f = Fixture();
    try {
      var o = Opts(f);
      // Fails only at the exe. Since the exe is replaced near the end, most other files have
      // already been swapped, so the rollback must undo all of them.
      o.FailFor = delegate(string rel) { return rel == "ClearDesk.exe"; };
      var r = UpdateApplier.Apply(o);
      check(!r.Ok && r.RolledBack && Pristine(f) && Get(f.Target, "same.dll") == "same",
        "update rollback: a failure while swapping the exe restores every file and removes added ones");
      check(r.Message.Contains("恢复") && Get(f.Data, "update-result.json").Contains("\"ok\":false") && !File.Exists(UpdateApplier.JournalPath(f.Data)),
        "update rollback: message says the old version was restored, journal cleaned");
    } finally { try { Directory.Delete(f.Root, true); } catch { } }

    // ----- a real locked executable (a running program) → the update is refused, nothing is modified -----
    f = Fixture();
    try {
      // A read handle with FileShare.Read blocks renaming or deleting the exe. This makes the swap
      // fail for real, without FailFor.
      using (var lockedExe = new FileStream(Path.Combine(f.Target, "ClearDesk.exe"), FileMode.Open, FileAccess.Read, FileShare.Read)) {
        var r = UpdateApplier.Apply(Opts(f));
        check(!r.Ok && r.RolledBack, "update rollback: a genuinely locked ClearDesk.exe makes the swap fail and roll back");
      }
      // Checked after the lock is released, so the file reads are not blocked.
      check(Pristine(f), "update rollback: after a real lock failure the install folder is exactly as before");
    } finally { try { Directory.Delete(f.Root, true); } catch { } }

    // ----- the staged package changed after it was written? → refused before any change -----
    f = Fixture();
    try {
      // The stage is changed after its checksum list was written. Apply must stop before making
      // any change, which is why RolledBack is false.
      File.WriteAllText(Path.Combine(f.Stage, "newfile.txt"), "tampered after staging");
      var r = UpdateApplier.Apply(Opts(f));
      check(!r.Ok && !r.RolledBack && r.Message.Contains("没有被改动") && Pristine(f), "update apply: a staged file that no longer matches its checksum aborts before anything is touched");
    } finally { try { Directory.Delete(f.Root, true); } catch { } }

    // ----- an interrupted swap (crash) is undone at the next start -----
    f = Fixture();
    try {
      // Recreates the state of an Apply that stopped midway: a.txt moved to its .cdold copy with
      // new content in its place, newfile.txt added, and a journal that describes both steps.
      var dest = Path.Combine(f.Target, "a.txt");
      var oldCopy = dest + ".cdold-crash0";
      var addedFile = Path.Combine(f.Target, "newfile.txt");
      // Simulate a crash in the middle of an Apply: some replacements and one addition done, journal still there.
      File.Move(dest, oldCopy); File.WriteAllText(dest, "half new");
      File.WriteAllText(addedFile, "half");
      var j = new UpdateJournal { From = "2.1.0", To = "2.1.1" };
      j.Entries.Add(new JournalEntry { Kind = "replace", Dest = dest, Old = oldCopy }); j.Entries.Add(new JournalEntry { Kind = "add", Dest = addedFile });
      Directory.CreateDirectory(Path.GetDirectoryName(UpdateApplier.JournalPath(f.Data)));
      File.WriteAllText(UpdateApplier.JournalPath(f.Data), new JavaScriptSerializer().Serialize(j));
      // Recovery must move a.txt back from its old copy, delete the added file, delete the journal
      // and return true.
      check(UpdateApplier.RecoverInterrupted(f.Data, false) && Pristine(f) && !File.Exists(UpdateApplier.JournalPath(f.Data)),
        "update recovery: an interrupted swap (crash / power loss) is undone at the next start");
      // A second call finds no journal and must return false.
      check(!UpdateApplier.RecoverInterrupted(f.Data, false), "update recovery: nothing to do when there is no journal");
    } finally { try { Directory.Delete(f.Root, true); } catch { } }

    // ----- a crashed session's top taskbar is handed back when the next release is applied -----
    f = Fixture();
    try {
      var restored = 0;
      // A recovery file saying the top taskbar is hidden must make Apply call RestoreTaskbar once
      // and then delete the file.
      File.WriteAllText(Path.Combine(f.Data, "recovery-v11.json"), new JavaScriptSerializer().Serialize(new RestoreState { TopTaskbarHidden = true }));
      var o = Opts(f);
      o.RestoreTaskbar = delegate() { restored++; };
      UpdateApplier.Apply(o);
      check(restored == 1 && !File.Exists(Path.Combine(f.Data, "recovery-v11.json")), "update apply: a top taskbar left hidden by a crashed session is handed back before files are replaced");
    } finally { try { Directory.Delete(f.Root, true); } catch { } }
    f = Fixture();
    try {
      var restored = 0;
      // When the recovery file says the taskbar was not hidden, the delegate must not be called.
      File.WriteAllText(Path.Combine(f.Data, "recovery-v11.json"), new JavaScriptSerializer().Serialize(new RestoreState { TopTaskbarHidden = false }));
      var o = Opts(f);
      o.RestoreTaskbar = delegate() { restored++; };
      UpdateApplier.Apply(o);
      check(restored == 0, "update apply: the taskbar is not touched when it was not hidden");
    } finally { try { Directory.Delete(f.Root, true); } catch { } }

    // ----- write permission and being a real install -----
    var tmp = Scratch();
    try {
      // An existing temp folder must be writable. A path two levels below a missing folder must
      // report not writable.
      check(UpdateApplier.CanWrite(tmp) && !UpdateApplier.CanWrite(Path.Combine(tmp, "missing", "deeper")),
        "update: write-permission probe detects a usable / unusable install folder");
      var winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
      // The second half is checked only for a non-administrator, since an administrator can write
      // to the Windows folder.
      var admin = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
      check(admin || !UpdateApplier.CanWrite(winDir), "update: the Windows folder needs elevation for a standard user, so the app would show a message instead of updating");
    } finally { try { Directory.Delete(tmp, true); } catch { } }

    // ----- helper command line -----
    check(String.Join("|", UpdateApplier.RestartArgsFrom(new[] { "--startup", "--new-clock", "--preview", "--update-e2e", "--apply-update" })) == "--startup|--preview|--update-e2e"
      && UpdateApplier.RestartArgsFrom(null).Count == 0, "update: only --startup / --preview style switches are carried over to the restarted app");
    // --rarg takes the next argument as a restart argument. The trailing backslash on --target is
    // trimmed. Without a no-restart switch, NoRestart stays false.
    var a = UpdateApplier.ParseArgs(new[] { "--apply-update", "--stage", "C:\\a b\\s", "--target", "D:\\Clear Desk\\", "--data", "C:\\d", "--pid", "123", "--from", "2.1.0", "--to", "2.1.1", "--rarg", "--startup", "--silent" });
    check(a.Stage == "C:\\a b\\s" && a.Target == "D:\\Clear Desk" && a.Pid == 123 && a.RestartArgs.SequenceEqual(new[] { "--startup" }) && a.Silent && !a.NoRestart && UpdateApplier.QuoteArg("D:\\Clear Desk") == "\"D:\\Clear Desk\"",
      "update: updater helper arguments round-trip (paths with spaces)");
  }

  // ----- window test (no network: everything goes through TextFetcher) -----

  static IEnumerable<T> Find<T>(System.Windows.DependencyObject o) where T : System.Windows.DependencyObject {
    var n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(o);
    for (var i = 0; i < n; i++) {
      var c = System.Windows.Media.VisualTreeHelper.GetChild(o, i);
      if (c is T) yield return (T)c;
      foreach (var x in Find<T>(c)) yield return x;
    }
  }
  /// <summary>
  /// Polls every 50 ms and checks once more after the timeout. When awaited on the WPF thread, each
  /// check runs on that thread after the delay, so it can read controls directly.
  /// </summary>
  static async Task<bool> Until(Func<bool> cond, int ms = 6000) {
    var sw = System.Diagnostics.Stopwatch.StartNew();
    while (sw.ElapsedMilliseconds < ms) { if (cond()) return true; await Task.Delay(50); }
    return cond();
  }

  /// <summary>
  /// Changes the process-wide settings object and environment, so every changed value is saved
  /// first and written back in the outer finally, even when a check throws.
  /// </summary>
  public static async Task Run(Action<bool, string> check) {
    var old = Program.S;
    var oSkip = old.SkipVersion; var oRemind = old.RemindAfter; var oLast = old.LastUpdateCheck;
    var oSrc = old.UpdateSource; var oRed = old.UpdateRedirect; var oAuto = old.AutoUpdateCheck ? "1" : "0";
    var oMir = old.UpdateMirrors;
    var oEnv = Environment.GetEnvironmentVariable("CLEARDESK_UPDATE_PUBKEY");
    string pub;
    var key = NewKey(out pub);
    // Publishes the throw-away key so that manifests signed with key are accepted by the code
    // under test.
    Environment.SetEnvironmentVariable("CLEARDESK_UPDATE_PUBKEY", pub);
    try {
      var st = Program.S;
      // Clears every field that affects scheduling, notification and source order, so the results
      // below do not depend on saved state.
      st.SkipVersion = ""; st.RemindAfter = ""; st.LastUpdateCheck = ""; st.UpdateSource = ""; st.UpdateRedirect = ""; st.UpdateMirrors = new List<string>();
      // Scheduling: at most one check per ~12 hours.
      var now = DateTime.UtcNow;
      check(UpdateService.Due(now), "update: never checked → a background check is due");
      st.LastUpdateCheck = now.AddHours(-1).ToString("o"); check(!UpdateService.Due(now), "update: checked an hour ago → not due again (at most once per ~12 h)");
      st.LastUpdateCheck = now.AddHours(-13).ToString("o"); check(UpdateService.Due(now), "update: checked 13 hours ago → due");
      // A last-check time five hours in the future still counts as due, so a clock set backwards
      // cannot block checks.
      st.LastUpdateCheck = now.AddHours(5).ToString("o"); check(UpdateService.Due(now), "update: a clock set backwards cannot suppress checks forever");
      st.LastUpdateCheck = "garbage"; check(UpdateService.Due(now), "update: unreadable last-check text counts as never");

      // Notification decision.
      var newerManifest = new UpdateManifest { Latest = "99.0.0" };
      var currentManifest = new UpdateManifest { Latest = "2.2.9" };
      // 2.2.9 is the running version shown on the settings page, so only 99.0.0 is newer. A null
      // manifest never notifies.
      check(UpdateService.ShouldNotify(newerManifest, now) && !UpdateService.ShouldNotify(currentManifest, now) && !UpdateService.ShouldNotify(null, now), "update: only a newer version is announced");
      st.SkipVersion = "99.0.0"; check(!UpdateService.ShouldNotify(newerManifest, now) && UpdateService.ShouldNotify(new UpdateManifest { Latest = "99.0.1" }, now),
        "update: 跳过此版本 silences that version but not the next one");
      // The reminder time is three hours ahead, so now is too early and four hours later is past
      // it.
      st.SkipVersion = ""; st.RemindAfter = now.AddHours(3).ToString("o");
      check(!UpdateService.ShouldNotify(newerManifest, now) && UpdateService.ShouldNotify(newerManifest, now.AddHours(4)), "update: 稍后提醒 silences the dialog until the reminder time");
      st.RemindAfter = "";

      // Recording a newer result redirects the next checks (signed manifests only).
      var signed = Manifest("99.0.0", new byte[] { 1 }, key);
      signed.UpdateUrl = "https://cleardesk.example/"; signed.Mirrors.Add("http://mirror.example/");
      SignManifest(signed, key);
      signed.Signed = true;
      UpdateService.Record(new UpdateCheckResult { Manifest = signed });
      // The redirect and mirror are stored in normalised form. Sources() then starts with the
      // redirect, ends with the built-in default, and LastUpdateCheck is set.
      check(st.UpdateRedirect == "https://cleardesk.example/versions.json" && st.UpdateMirrors.Contains("http://mirror.example/versions.json")
        && UpdateService.Sources()[0] == "https://cleardesk.example/versions.json" && UpdateService.Sources().Last() == UpdateSources.Defaults[0] && !string.IsNullOrEmpty(st.LastUpdateCheck),
        "update: updateUrl / mirrors from a signed manifest redirect later checks to the new domain without a new build");
      st.UpdateRedirect = ""; st.UpdateMirrors = new List<string>();
      // The signature is valid but Signed is false, and UpdateRedirect must stay empty.
      var unsignedBad = Manifest("99.0.0", new byte[] { 1 }, key); unsignedBad.UpdateUrl = "http://evil.example/"; unsignedBad.Signed = false;
      UpdateService.Record(new UpdateCheckResult { Manifest = unsignedBad });
      check(st.UpdateRedirect == "", "update: an unverified manifest can never change the update source");
      st.LastUpdateCheck = "";

      // Settings page wiring and the update window (network replaced by a local helper).
      var goodM = Manifest("99.0.0", new byte[] { 1, 2, 3 }, key);
      goodM.Changes.AddRange(new[] { "新增在线更新", "修复若干问题" }); goodM.Notes = "release-notes/99.0.0.html";
      var goodJson = ToJson(goodM);
      var olderM = Manifest("2.2.9", new byte[] { 9 }, key);
      var olderJson = ToJson(olderM);
      var reply = goodJson;
      // Only upd.test gets an answer. reply is captured by reference, so assigning it later
      // changes what the next check receives.
      UpdateClient.TextFetcher = delegate(string url) {
        if (!url.StartsWith("http://upd.test/")) return null;
        return reply;
      };
      st.UpdateSource = "http://upd.test/";

      // The callback ignores its argument. TestSelect(5) opens the page whose controls are then
      // found by automation name.
      var win = new SettingsWindow(delegate(bool _chg) { });
      try {
        win.Show(); await Task.Delay(150);
        win.TestSelect(5); win.UpdateLayout();
        var checkButton = Find<Button>(win).FirstOrDefault(b => AutomationProperties.GetName(b) == "检查更新");
        var autoBox = Find<CheckBox>(win).FirstOrDefault(c => AutomationProperties.GetName(c) == "自动检查更新");
        var srcBox = Find<TextBox>(win).FirstOrDefault(t => AutomationProperties.GetName(t) == "更新源");
        check(checkButton != null && autoBox != null && srcBox != null && Find<TextBlock>(win).Any(t => t.Text.Contains("版本 2.2.9")),
          "update settings: 关于 page has 检查更新, 自动检查更新 and 更新源 controls");
        check(autoBox.IsChecked == st.AutoUpdateCheck, "update settings: the auto-check switch shows the saved value");
        var savedAuto = st.AutoUpdateCheck;
        // Setting IsChecked does not raise Click, so the click is raised by hand to run the
        // handler that saves the value.
        autoBox.IsChecked = !savedAuto; autoBox.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        check(st.AutoUpdateCheck == !savedAuto, "update settings: the auto-check switch is saved");
        st.AutoUpdateCheck = savedAuto;
        // An invalid source typed into the box must leave the saved value as it was. The valid
        // text that follows is the same value, so it must be kept.
        srcBox.Text = "javascript:alert(1)"; check(st.UpdateSource == "http://upd.test/", "update settings: an invalid update source is not saved");
        srcBox.Text = "http://upd.test/"; check(st.UpdateSource == "http://upd.test/", "update settings: a valid update source is saved");

        // 检查更新 against a server with nothing newer → UpToDate.
        reply = olderJson;
        checkButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        check(await Until(delegate { return Find<TextBlock>(win).Any(t => t.Text.Contains("已是最新版本")); }), "update settings: 检查更新 reports 'already the latest' when the server has nothing newer");
        check(Application.Current.Windows.OfType<UpdateWindow>().Count() == 0, "update settings: no dialog when already up to date");

        // A newer, signed version opens the update dialog.
        reply = goodJson;
        checkButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        check(await Until(delegate { return Application.Current.Windows.OfType<UpdateWindow>().Count() > 0; }), "update settings: a newer signed version opens the update dialog");
        // The dialog is taken from the application's window list because the check button opens
        // it, not this code.
        var dlg = Application.Current.Windows.OfType<UpdateWindow>().First();
        await Task.Delay(150); dlg.UpdateLayout();
        var names = Find<Button>(dlg).Select(b => AutomationProperties.GetName(b)).ToList();
        check(names.Contains("立即更新") && names.Contains("稍后提醒") && names.Contains("跳过此版本"), "update dialog: has 立即更新 / 稍后提醒 / 跳过此版本");
        check(Find<TextBlock>(dlg).Any(t => t.Text == "99.0.0") && Find<TextBlock>(dlg).Any(t => t.Text == "2.2.9") && dlg.TestNotes.Contains("新增在线更新")
          && Find<TextBlock>(dlg).Any(t => t.Text.Contains("已通过签名验证")),
          "update dialog: shows current and new version, release notes and the signature badge");
        check(Find<TextBlock>(win).Any(t => t.Text.Contains("99.0.0")), "update settings: the status line names the new version");

        // 稍后提醒.
        dlg.TestLater.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        await Task.Delay(100);
        check(st.RemindAfter.Length > 0 && !UpdateService.ShouldNotify(signed, DateTime.UtcNow) && Application.Current.Windows.OfType<UpdateWindow>().Count() == 0,
          "update dialog: 稍后提醒 closes it and delays the next automatic notice");
        st.RemindAfter = "";

        // 跳过此版本.
        var dlg2 = UpdateWindow.ShowFor(goodM, true);
        await Task.Delay(100);
        dlg2.TestSkip.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        await Task.Delay(100);
        check(st.SkipVersion == "99.0.0" && !UpdateService.ShouldNotify(signed, DateTime.UtcNow), "update dialog: 跳过此版本 remembers the version");

        // A GitHub-only release is notify-only: no install button, a page link instead.
        var ghOnly = UpdateWindow.ShowFor(new UpdateManifest { Latest = "99.0.0", NotifyOnly = true, PageUrl = "https://github.com/example-org/ClearDesk/releases", NotesText = "- something" }, true);
        await Task.Delay(100);
        check(ghOnly.TestNow.Content.ToString() == "打开下载页" && ghOnly.TestNotes.Contains("something"),
          "update dialog: an unsigned (GitHub-only) release offers 打开下载页 instead of installing");
        ghOnly.Close();

        // Install paths that must refuse.
        var noInstall = await UpdateService.InstallAsync(new UpdateManifest { Latest = "99.0.0", NotifyOnly = true }, delegate(string a, double b) { }, CancellationToken.None);
        check(noInstall != null && noInstall.Contains("手动"), "update install: notify-only releases are never installed");
        var unverified = Manifest("99.0.0", new byte[] { 1 }, key); unverified.Signed = false;
        var noSig = await UpdateService.InstallAsync(unverified, delegate(string a, double b) { }, CancellationToken.None);
        check(noSig != null && noSig.Contains("签名"), "update install: a manifest that did not pass signature verification is refused");
        // The same version as the running one must be refused with an up-to-date message, even
        // though it is signed.
        var sameVer = Manifest("2.2.9", new byte[] { 1 }, key); sameVer.Signed = true;
        var same = await UpdateService.InstallAsync(sameVer, delegate(string a, double b) { }, CancellationToken.None);
        check(same != null && same.Contains("最新"), "update install: the running version is never 'updated' to itself");
      } finally {
        // Closes the settings window and every update dialog left open by the checks above.
        win.Close();
        foreach (var w in Application.Current.Windows.OfType<UpdateWindow>().ToArray()) w.Close();
      }
    } finally {
      // Restores the fetcher, environment variable and settings. A null saved mirror list is
      // written back as an empty list.
      UpdateClient.TextFetcher = null;
      Environment.SetEnvironmentVariable("CLEARDESK_UPDATE_PUBKEY", oEnv);
      key.Dispose();
      old.SkipVersion = oSkip; old.RemindAfter = oRemind; old.LastUpdateCheck = oLast;
      old.UpdateSource = oSrc; old.UpdateRedirect = oRed; old.UpdateMirrors = oMir ?? new List<string>(); old.AutoUpdateCheck = oAuto == "1";
    }
  }

  // A stream that serves `data` from `start` on and breaks after `failAfter` bytes (when >= 0).
  class Flaky : System.IO.Stream {
    /// <summary>
    /// served counts bytes since this stream was created, not the position in data, so failAfter is
    /// measured from the resume offset.
    /// </summary>
    readonly byte[] data; int pos; readonly int end; readonly int failAfter; int served;
    /// <summary>
    /// start models where a ranged request begins. Example: start 120000 serves bytes 120000 to
    /// 299999 of the 300,000-byte package.
    /// </summary>
    public Flaky(byte[] d, int start, int failAfter) { data = d; pos = start; end = d.Length; this.failAfter = failAfter; }
    public override int Read(byte[] b, int o, int c) {
      // Throws only after the limit has been reached. Every byte before it is returned normally,
      // as in a connection that resets partway through.
      if (failAfter >= 0 && served >= failAfter) throw new System.IO.IOException("simulated connection reset");
      // Never reads past the data or past the failure limit. Example: with a 50,000 limit, reads
      // stop at exactly 50,000 bytes, and the next call throws.
      var n = Math.Min(c, end - pos); if (failAfter >= 0) n = Math.Min(n, failAfter - served);
      // Returns 0 at the end of data, the usual end-of-stream signal to the reader.
      if (n <= 0) return 0;
      Array.Copy(data, pos, b, o, n); pos += n; served += n; return n;
    }
    public override bool CanRead { get { return true; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanWrite { get { return false; } }
    /// <summary>
    /// Length, Position and seeking are not supported, as with a network response stream.
    /// </summary>
    public override long Length { get { throw new NotSupportedException(); } }
    public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    public override void Flush() { }
    public override long Seek(long o, System.IO.SeekOrigin s) { throw new NotSupportedException(); }
    public override void SetLength(long v) { throw new NotSupportedException(); }
    public override void Write(byte[] b, int o, int c) { throw new NotSupportedException(); }
  }
  }
}
