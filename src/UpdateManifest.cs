/*
 * Turns the JSON text of versions.json into a typed manifest, rebuilds the exact string its
 * signature covers, and checks the minimum fields needed before installing. Parse bounds the input
 * and reads each field as trimmed text, with a missing or null field becoming empty. It keeps only
 * non-empty list items and rejects the document when latest is not a version UpdateVersion
 * accepts. SignedPayload feeds UpdateCrypto.VerifyManifest, and ValidateInstallable returns the
 * first problem message or null.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ClearDesk
{
    /// <summary>从版本清单里读出来、并且清过一遍的可用字段。</summary>
    internal sealed class UpdateManifest
    {
        public string Latest = "";
        public string Date = "";
        public string FileName = "";
        public string File = "";
        public string Alias = "";
        public string Sha256 = "";
        public string Notes = "";
        public string Github = "";
        public long Size = 0;
        public string Signature = "";
        public bool Signed = false;
        public string UpdateUrl = "";

        public string NotesText = "";
        public List<string> Mirrors = new List<string>();
        public List<string> Changes = new List<string>();

        /// <summary>取到这份清单的地址，排障时知道是从哪儿拿来的。</summary>
        public string SourceUrl = "";
        public string PageUrl = "";
        public bool NotifyOnly = false;

        /// <summary>
        /// 250 MiB, which is 262,144,000 bytes, is the upper bound ValidateInstallable allows for
        /// Size.
        /// </summary>
        internal const long MaxPackage = 250L * 1024 * 1024;

        internal static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return "";
            // Invariant culture keeps numbers such as size from picking up locale separators
            // before they are parsed.
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture).Trim();
        }

        static List<string> List(Dictionary<string, object> d, string key)
        {
            object v;
            var result = new List<string>();
            // Strings are excluded so that a scalar value is not split into characters; null items
            // are skipped and blank ones dropped after trimming.
            if (d.TryGetValue(key, out v) && v is System.Collections.IEnumerable && !(v is string))
                foreach (object o in (System.Collections.IEnumerable)v)
                    if (o != null)
                    {
                        string s = Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture).Trim();
                        if (s.Length > 0) result.Add(s);
                    }
            return result;
        }

        /// <summary>把版本号、下载地址、sha256、变更说明从 versions.json 里摘出来。</summary>
        internal static UpdateManifest Parse(string json)
        {
            // 清单再大也不会大过几十 KB，超过这个数就当来历不明的东西拒掉。
            if (string.IsNullOrWhiteSpace(json) || json.Length > 256 * 1024)
                throw new FormatException("版本清单为空或过大。");
            // MaxJsonLength is raised above the serializer default; the 256 K-character check
            // above is what actually bounds the input.
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 512 * 1024 };
            // A leading byte-order mark is stripped, because otherwise deserialization would fail
            // on that character.
            var dict = serializer.DeserializeObject(json.TrimStart('\uFEFF')) as Dictionary<string, object>;
            if (dict == null) throw new FormatException("版本清单格式不正确。");

            var m = new UpdateManifest
            {
                Latest = Str(dict, "latest"),
                Date = Str(dict, "date"),
                FileName = Str(dict, "filename"),
                File = Str(dict, "file"),
                Alias = Str(dict, "alias"),
                Sha256 = Str(dict, "sha256").ToLowerInvariant(),
                Notes = Str(dict, "notes"),
                Github = Str(dict, "github"),
                Signature = Str(dict, "signature"),
                UpdateUrl = Str(dict, "updateUrl"),
                NotesText = Str(dict, "notesText"),
                Mirrors = List(dict, "mirrors"),
                Changes = List(dict, "changes")
            };
            long size;
            // NumberStyles.None accepts digits only, so a negative or fractional size such as 1.5
            // parses as 0 and is later rejected by ValidateInstallable.
            m.Size = long.TryParse(Str(dict, "size"), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out size) ? size : 0;

            UpdateVersion.Parsed parsed;
            // The parsed version is discarded; the call only rejects manifests whose latest string
            // UpdateVersion cannot read.
            if (!UpdateVersion.TryParse(m.Latest, out parsed))
                throw new FormatException("版本清单中的版本号无效：" + m.Latest);
            return m;
        }

        /// <summary>签名是签这几个字段拼出来的一条串，发布器和本地保持一模一样。</summary>
        internal string SignedPayload()
        {
            // Only the header and these six fields are signed, so Date, Notes, Alias, File and the
            // other fields are not covered by the signature.
            var sb = new System.Text.StringBuilder();
            // Each line ends in a bare \n, giving for example
            // "version=1.2.0\nfilename=ClearDesk-1.2.0.zip\nsize=1048576\n".
            sb.Append("cleardesk-update-v1\n");
            sb.Append("version=").Append(Latest).Append('\n');
            sb.Append("filename=").Append(FileName).Append('\n');
            sb.Append("size=").Append(Size.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("sha256=").Append(Sha256.ToLowerInvariant()).Append('\n');
            sb.Append("updateUrl=").Append(UpdateUrl ?? "").Append('\n');
            // Mirrors are joined with commas in list order with no trailing comma, so reordering
            // them changes the signed string.
            sb.Append("mirrors=").Append(string.Join(",", Mirrors)).Append('\n');
            return sb.ToString();
        }

        static readonly System.Text.RegularExpressions.Regex NameRule =
            new System.Text.RegularExpressions.Regex(@"^ClearDesk-[0-9A-Za-z.\-]{1,40}\.zip$");
        static readonly System.Text.RegularExpressions.Regex HashRule =
            new System.Text.RegularExpressions.Regex(@"^[0-9a-f]{64}$");

        /// <summary>清单能安全装上的最低条件：文件名、校验值、大小、下载地址、签名齐全。</summary>
        internal string ValidateInstallable()
        {
            // Checks run in order, and only the first failing rule's message is returned.
            if (!NameRule.IsMatch(FileName)) return "更新包文件名不合法。";
            if (!HashRule.IsMatch(Sha256.ToLowerInvariant())) return "清单缺少有效的 SHA256。";
            if (Size <= 0 || Size > MaxPackage) return "清单中的文件大小不合法。";
            // Either File or Alias is enough to pass this check.
            if (string.IsNullOrEmpty(File) && string.IsNullOrEmpty(Alias)) return "清单缺少下载地址。";
            // Only the presence of a signature is checked here; whether it is valid is decided by
            // UpdateCrypto.VerifyManifest.
            if (string.IsNullOrEmpty(Signature)) return "清单没有签名，已拒绝。";
            // Null means every check passed.
            return null;
        }
    }
}
