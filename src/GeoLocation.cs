/*
 * Holds parsed places and IP lookup candidates, and normalises Chinese place names so that
 * differing spellings compare equal. Simplify maps traditional characters to simplified ones
 * through the Windows locale API plus a fallback table. Divisions cuts the result into
 * administrative segments, DistrictOf and Stem reduce a name to one comparable form, and SameCity
 * compares stems. GeoPlace.InChina and IpCandidate.Key are built on these helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Threading;

namespace ClearDesk {
  // 解析出的地点：行政区划、来源和坐标
  public sealed class GeoPlace {
    public string Kind = "";
    public string Province = "";
    public string City = "";
    public string District = "";
    public string Source = "";
    public string CountryCode = "";   // ISO 3166-1，CN 为中国
    public double Lat = double.NaN;
    public double Lon = double.NaN;
    public double Accuracy = double.NaN;   // 米
    public string Note = "";

    /// <summary>
    /// The most specific non-empty level wins: District, else City, else Province; if all three are
    /// empty the result is an empty string.
    /// </summary>
    internal string Display { get {
      return string.IsNullOrEmpty(District) ? (string.IsNullOrEmpty(City) ? Province : City)
                                            : District; } }
    internal bool HasCoords { get {
      return !double.IsNaN(Lat) && !double.IsNaN(Lon) &&
             Math.Abs(Lat) <= 90 && Math.Abs(Lon) <= 180; } }
    /// <summary>
    /// With no country code, a Display ending in a suffix such as 省 or 县 is taken as a place in
    /// China.
    /// </summary>
    internal bool InChina { get {
      return CountryCode == "CN" || (CountryCode.Length == 0 && PlaceNames.HasAdminSuffix(Display)); } }
    // 派生结果用的拷贝，免得原始解析结果被改坏
    internal GeoPlace Clone() { return (GeoPlace)MemberwiseClone(); }
    /// <summary>
    /// Repeated levels are dropped, so Province "上海市", City "上海市" and District "徐汇区" give "上海市
    /// 徐汇区".
    /// </summary>
    internal string FullName { get {
      return string.Join(" ", new[] { Province, City, District }
        .Where(x => !string.IsNullOrEmpty(x)).Distinct()); } }
  }

  // IP 定位服务返回的候选地点
  sealed class IpCandidate {
    public string Service = "";
    public string Country = "";      // ISO 国家/地区码，中国为 CN
    public string Province = "";
    public string City = "";
    public string District = "";
    public double Lat = double.NaN;
    public double Lon = double.NaN;

    public bool IsChina { get { return Country == "CN"; } }
    // 坐标为空、越界或为 (0,0) 都不能算有效定位
    public bool HasCoords {
      get { return !double.IsNaN(Lat) && !double.IsNaN(Lon) &&
                   Math.Abs(Lat) <= 90 && Math.Abs(Lon) <= 180 &&
                   (Lat != 0 || Lon != 0); }
    }
    /// <summary>
    /// Stem of City, or of Province when City is empty, so "贵阳市" and "贵阳" share the key "贵阳".
    /// </summary>
    public string Key {
      get { return PlaceNames.Stem(string.IsNullOrEmpty(City) ? Province : City); }
    }
  }

  // 地名清洗：统一简繁体、拆出行政区划、识别“区/县”级地名。
  // 简繁转换用 Vista 起就有的 kernel32!LCMapStringEx + LCMAP_SIMPLIFIED_CHINESE 标志。
  internal static class PlaceNames {
    /// <summary>
    /// Returns the number of characters written into dst, or zero on failure.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "LCMapStringEx")]
    static extern int LCMapStringEx(string localeName, uint flags, string src, int srcLength,
      [Out] char[] dst, int dstLength, IntPtr versionInfo, IntPtr reserved, IntPtr sortHandle);
    const uint LCMAP_SIMPLIFIED_CHINESE = 0x02000000;

    // 常见的繁体写法，LCMapStringEx 的简体转换标志不保证 100% 覆盖这些字
    static readonly Dictionary<char, char> Fallback = new Dictionary<char, char> {
      { '區', '区' }, { '縣', '县' }, { '鎮', '镇' }, { '鄉', '乡' }, { '裡', '里' },
      { '臺', '台' }, { '灣', '湾' }, { '島', '岛' }, { '陽', '阳' }, { '華', '华' },
      { '盛', '盛' }, { '頓', '顿' }, { '倫', '伦' }, { '亞', '亚' }, { '爾', '尔' },
      { '濱', '滨' }, { '陝', '陕' }, { '遼', '辽' }, { '寧', '宁' }, { '廣', '广' }, { '東', '东' },
      { '慶', '庆' }, { '與', '与' }, { '羅', '罗' }, { '門', '门' }, { '黃', '黄' },
      { '浦', '浦' }, { '賽', '赛' }, { '羣', '群' }
    };

    /// <summary>
    /// Each match is the shortest text ending in one suffix: "广东省深圳市" yields "广东省" then "深圳市".
    /// </summary>
    static readonly Regex Segment = new Regex(
      "(.+?)(自治区|特别行政区|自治州|自治县|自治旗|林区|特区|地区|省|市|区|县|旗|盟)",
      RegexOptions.Compiled);
    static readonly string[] Generic = new[] { "市辖区", "县", "市", "区", "郊县", "城区", "城区街道" };

    internal static string Simplify(string text) {
      if (string.IsNullOrEmpty(text)) return "";
      string s = text;
      // 缓冲区按原文两倍分配。若 LCMapStringEx 返回 0，结果就不能写回 s，
      // 否则会把“上海市”之类的原文也抹成空串。
      try {
        char[] buf = new char[s.Length * 2 + 2];
        int n = LCMapStringEx("zh-CN", LCMAP_SIMPLIFIED_CHINESE, s, s.Length, buf, buf.Length,
          IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        if (n > 0) s = new string(buf, 0, n);
      } catch { }
      var sb = new StringBuilder(s.Length);
      // The table runs after the API step, so characters the API left unchanged are still mapped.
      foreach (char c in s) { char r; sb.Append(Fallback.TryGetValue(c, out r) ? r : c); }
      return sb.ToString().Trim();
    }

    // 是否以省/市/州等后缀收尾，用来识别中文地名
    internal static bool HasAdminSuffix(string s) {
      return !string.IsNullOrEmpty(s) &&
             Regex.IsMatch(s, "(自治区|特别行政区|自治州|自治县|自治旗|林区|特区|地区|省|市|区|县|旗|盟)$");
    }

    /// <summary>
    /// Segments are taken only while each one starts where the last ended. For example,
    /// "中国广东省深圳市南山区粤海街道" loses 中国 and yields [广东省, 深圳市, 南山区]. Text with no leading segment returns
    /// null, never an empty list.
    /// </summary>
    internal static List<string> Divisions(string text) {
      string s = Simplify(text).Replace(" ", "").Replace("，", "").Replace(",", "");
      if (s.StartsWith("中华人民共和国")) s = s.Substring(7);
      else if (s.StartsWith("中国")) s = s.Substring(2);
      if (s.Length == 0) return null;
      var parts = new List<string>();
      int pos = 0;
      foreach (Match m in Segment.Matches(s)) {
        if (m.Index != pos) break;          // 出现无法识别的字符就停在那里，余下整段留作“镇/街道/村/社区”
        parts.Add(m.Value);
        pos = m.Index + m.Length;
      }
      return parts.Count > 0 ? parts : null;
    }

    // 返回被识别为市/区/县/旗/自治州的最下级地名，用来和 City 对比、聚合。
    internal static string DistrictOf(string text) {
      // For example, "北京市市辖区" gives [北京市, 市辖区]; the backward scan skips the generic 市辖区 and
      // returns 北京市. If every part is generic, the last part is returned; text that cannot be
      // parsed comes back simplified only.
      List<string> parts = Divisions(text);
      if (parts == null) return Simplify(text);
      // 过滤掉“市辖区/县/市/区/郊县”这类泛称
      for (int i = parts.Count - 1; i >= 0; i--)
        if (Array.IndexOf(Generic, parts[i]) < 0) return parts[i];
      return parts[parts.Count - 1];
    }

    /// <summary>
    /// "南山区" passes, but "翠竹社区" ends in 区 and is still rejected by the 社区 exclusion.
    /// </summary>
    internal static bool IsCountyLevel(string name) {
      return !string.IsNullOrEmpty(name) &&
             Regex.IsMatch(Simplify(name), "(区|县|旗|市|自治县|自治旗|林区|特区)$") &&
             !Regex.IsMatch(name, "(街道|镇|乡|村|社区|办事处)$");
    }

    // 去掉 “徐汇区漕河泾街道(26361)” 这种括号里的编码后缀
    internal static string Clean(string name) {
      string s = Simplify(name);
      int paren = s.IndexOf('(');
      if (paren > 0) s = s.Substring(0, paren).Trim();
      return s;
    }

    // 返回 true 表示 a 和 b 属于同一座城（“贵阳市/贵阳”能互认）。
    internal static bool SameCity(string a, string b) {
      // Empty stems never match, so two blank names are not the same city.
      string x = Stem(a), y = Stem(b);
      return x.Length > 0 && x == y;
    }

    // 去掉末尾的自治区/自治州/地区/省/市/盟后缀，去完为空则原样。
    // 例：贵阳市→贵阳,   盐城地区→盐城
    internal static string Stem(string name) {
      string s = Simplify(name);
      if (s.Length == 0) return "";
      // Only one trailing suffix is removed: "内蒙古自治区" becomes "内蒙古".
      string rest = Regex.Replace(s, "(自治区|特别行政区|自治州|地区|省|市|盟)$", "");
      return rest.Length > 0 ? rest : s;
    }
  }

}
