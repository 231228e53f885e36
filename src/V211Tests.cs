/*
 * Checks place-name rules, reverse geocoding, IP-location voting, weather-source parsing, source
 * order, refresh backoff, manual places, fallback, caching and place search. It feeds fixed JSON
 * answers to the parsers, and scripted network delegates to WeatherService and PlaceLookup. Rules
 * runs synchronous checks with no network at all. Run is asynchronous: it builds services through
 * Make, whose net delegate answers according to substrings of each requested URL and records the
 * URLs, so the checks can tell which services were asked and in what order. Every result goes to
 * the check callback as a pass flag plus a label, and Run restores the static HedgeMs and
 * RequestTimeoutMs in a finally block.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ClearDesk
{
    /// <summary>
    /// v2.1.1 测试：地名规则、逆地理编码、IP 定位投票、天气源解析与降级、缓存与地点搜索。
    /// </summary>
    internal static class V211Tests
    {
        /// <summary>
        /// Reverse-geocode answers in BigDataCloud's shape, written with single quotes and turned
        /// into JSON by J. The administrative list gives names by adminLevel. The Saihan and
        /// Huangpu locality fields use Traditional characters, so the parsers' simplification is
        /// exercised too.
        /// </summary>
        const string BdcSaihan = @"{'latitude':40.7907,'longitude':111.6946,'countryName':'中华人民共和国','countryCode':'CN','principalSubdivision':'内蒙古自治区','city':'呼和浩特市','locality':'賽罕區','localityInfo':{'administrative':[{'name':'中华人民共和国','adminLevel':2},{'name':'内蒙古自治区','adminLevel':4},{'name':'呼和浩特市','adminLevel':5},{'name':'賽罕區','adminLevel':6},{'name':'昭乌达路街道','adminLevel':8}]}}";
        /// <summary>
        /// The level-4 entry 上海市 appears twice, because province and city share a name here; the
        /// check still expects City 上海市 and a single district.
        /// </summary>
        const string BdcHuangpu = @"{'latitude':31.2318,'longitude':121.4846,'countryCode':'CN','principalSubdivision':'上海市','city':'上海市','locality':'黃浦區','localityInfo':{'administrative':[{'name':'中华人民共和国','adminLevel':2},{'name':'上海市','adminLevel':4},{'name':'上海市','adminLevel':4},{'name':'黃浦區','adminLevel':6}]}}";
        /// <summary>
        /// The level-6 name is a street (街道), not a county, so the parser has to fall back to the
        /// city.
        /// </summary>
        const string BdcDongguan = @"{'countryCode':'CN','principalSubdivision':'广东省','city':'东莞市','locality':'莞城街道','localityInfo':{'administrative':[{'name':'广东省','adminLevel':4},{'name':'东莞市','adminLevel':5},{'name':'莞城街道','adminLevel':6}]}}";
        const string BdcDujiangyan = @"{'countryCode':'CN','principalSubdivision':'四川省','city':'成都市','locality':'都江堰市','localityInfo':{'administrative':[{'name':'四川省','adminLevel':4},{'name':'成都市','adminLevel':5},{'name':'都江堰市','adminLevel':6}]}}";
        /// <summary>
        /// Outside China: there is only one level-4 entry, and city and locality carry the same
        /// English name.
        /// </summary>
        const string BdcUs = @"{'countryCode':'US','principalSubdivision':'District of Columbia','city':'Washington','locality':'Washington','localityInfo':{'administrative':[{'name':'District of Columbia','adminLevel':4}]}}";
        /// <summary>
        /// Nominatim reverse answers carry the names only in the comma-separated display_name. The
        /// Saihan one also lists the neighbouring 玉泉区 after 赛罕区, so the first county-level name
        /// must win.
        /// </summary>
        const string NomSaihan = @"{'display_name':'昭乌达路街道, 赛罕区, 呼和浩特市, 玉泉区, 内蒙古自治区, 010070, 中国','address':{'country_code':'cn'}}";
        /// <summary>
        /// Here the district comes after a city name (street, 上海市, 黄浦区, 上海市), so the district
        /// cannot be found by position alone.
        /// </summary>
        const string NomHuangpu = @"{'display_name':'外滩街道, 上海市, 黄浦区, 上海市, 中国','address':{'country_code':'cn'}}";

        /// <summary>
        /// IP-service answers. pconline gives names without coordinates, and its city carries the 市
        /// suffix while ipip and bilibili say 包头, which exercises SameCity during voting.
        /// </summary>
        const string Pconline = @"{'ip':'203.0.113.50','pro':'内蒙古','proCode':'150000','city':'包头市','cityCode':'150200','region':'','regionCode':'0','addr':'内蒙古包头市 电信','regionNames':'','err':''}";
        /// <summary>
        /// An answer from outside mainland China: province and city are empty, and the country
        /// appears only in addr.
        /// </summary>
        const string PconlineForeign = @"{'ip':'8.8.8.8','pro':'','proCode':'0','city':'','cityCode':'0','region':'','regionCode':'0','addr':'美国 ','regionNames':'','err':''}";
        const string Ipip = @"{'ret':'ok','data':{'ip':'203.0.113.50','location':['中国','内蒙古','包头','','chinatelecom.com.cn']}}";
        /// <summary>
        /// The only domestic answer that has coordinates, given as strings. Rounded to two decimals
        /// they become the cached "40.66,109.82".
        /// </summary>
        const string Bilibili = @"{'code':0,'msg':'','message':'','data':{'addr':'203.0.113.50','country':'中国','province':'内蒙古','city':'包头','isp':'电信','latitude':'40.659069','longitude':'109.816322'}}";
        /// <summary>
        /// Both foreign answers use Chinese names, and ipwho.is uses Traditional characters, which
        /// the parser is expected to simplify.
        /// </summary>
        const string IpwhoUs = @"{'ip':'203.0.113.56','success':true,'country_code':'US','region':'哥倫比亞特區','city':'華盛頓哥倫比亞特區','latitude':38.8951121,'longitude':-77.0363706}";
        const string IpApiUs = @"{'status':'success','countryCode':'US','regionName':'弗吉尼亚州','city':'Sterling','district':'','lat':39.0067,'lon':-77.4291}";

        /// <summary>
        /// The Tencent answer's values are all strings. forecast_24h is keyed '0', '1', '2', and
        /// entry '0' is the day before the observation day, so passing the observation day as today
        /// drops it.
        /// </summary>
        const string TencentJson = @"{'status':200,'message':'OK','data':{'observe':{'degree':'8','humidity':'87','weather_code':'07','update_time':'202610251655','wind_power':'3-4','weather':'小雨'},'forecast_24h':{'0':{'time':'2026-10-24','day_weather_code':'02','night_weather_code':'07','max_degree':'12','min_degree':'4'},'1':{'time':'2026-10-25','day_weather_code':'07','night_weather_code':'01','max_degree':'10','min_degree':'3'},'2':{'time':'2026-10-26','day_weather_code':'01','night_weather_code':'00','max_degree':'14','min_degree':'2'}}}}";
        /// <summary>
        /// The met.no timeseries is in UTC. Only the first entry has next_1_hours; the rest have
        /// next_6_hours. With an offset of 8 hours the six entries spread over two local days.
        /// </summary>
        const string MetNoJson = @"{'properties':{'timeseries':[{'time':'2026-10-25T08:00:00Z','data':{'instant':{'details':{'air_temperature':9.1,'relative_humidity':68,'wind_speed':3.0}},'next_1_hours':{'summary':{'symbol_code':'cloudy'}}}},{'time':'2026-10-25T14:00:00Z','data':{'instant':{'details':{'air_temperature':12.0,'relative_humidity':60,'wind_speed':2.0}},'next_6_hours':{'summary':{'symbol_code':'lightrain_day'}}}},{'time':'2026-10-25T20:00:00Z','data':{'instant':{'details':{'air_temperature':6.0,'relative_humidity':70,'wind_speed':1.0}},'next_6_hours':{'summary':{'symbol_code':'cloudy'}}}},{'time':'2026-10-26T02:00:00Z','data':{'instant':{'details':{'air_temperature':3.0,'relative_humidity':75,'wind_speed':1.0}},'next_6_hours':{'summary':{'symbol_code':'partlycloudy_day'}}}},{'time':'2026-10-26T08:00:00Z','data':{'instant':{'details':{'air_temperature':7.0,'relative_humidity':55,'wind_speed':2.0}},'next_6_hours':{'summary':{'symbol_code':'clearsky_day'}}}},{'time':'2026-10-26T14:00:00Z','data':{'instant':{'details':{'air_temperature':13.0,'relative_humidity':50,'wind_speed':2.0}},'next_6_hours':{'summary':{'symbol_code':'fair_day'}}}}]}}";
        /// <summary>
        /// wttr.in gives the observation time in 12-hour form, and each day's code comes from its
        /// hourly entry at 1200.
        /// </summary>
        const string WttrJson = @"{'current_condition':[{'temp_C':'8','humidity':'68','windspeedKmph':'12','weatherCode':'266','localObsDateTime':'2026-10-25 09:06 AM'}],'weather':[{'date':'2026-10-25','maxtempC':'12','mintempC':'4','hourly':[{'time':'1200','weatherCode':'113'}]},{'date':'2026-10-26','maxtempC':'13','mintempC':'3','hourly':[{'time':'1200','weatherCode':'119'}]}]}";
        /// <summary>
        /// Open-Meteo daily values are parallel arrays indexed like daily.time.
        /// </summary>
        const string OpenMeteoJson = @"{'current':{'temperature_2m':8.4,'relative_humidity_2m':70,'weather_code':3,'wind_speed_10m':9.5,'time':'2026-10-25T16:45'},'daily':{'time':['2026-10-25','2026-10-26'],'weather_code':[3,61],'temperature_2m_max':[12,14],'temperature_2m_min':[4,5]}}";

        /// <summary>
        /// Nominatim search answer: the first result is the one expected on top, with coordinates
        /// and full county, city and province.
        /// </summary>
        const string NominatimSearch = @"[{'lat':'40.7907931','lon':'111.6946262','display_name':'赛罕区, 呼和浩特市, 内蒙古自治区, 中国','address':{'country_code':'cn'}},{'lat':'31.2','lon':'121.4','display_name':'赛罕, 某镇, 云南省, 中国','address':{'country_code':'cn'}}]";
        /// <summary>
        /// The Open-Meteo search answer has one CN and one MN result, so a CN candidate still
        /// exists when Nominatim is down.
        /// </summary>
        const string OpenMeteoSearch = @"{'results':[{'name':'赛罕','latitude':22.8271,'longitude':99.8168,'country_code':'CN','admin1':'云南','admin2':'思茅市'},{'name':'Saihan','latitude':41.0,'longitude':110.0,'country_code':'MN','admin1':'Somewhere'}]}";

        /// <summary>
        /// Every single quote becomes a double quote, so fixtures can be written inside verbatim
        /// strings without escaping. As a result, no fixture value may contain an apostrophe.
        /// </summary>
        static string J(string s) { return s.Replace('\'', '"'); }

        /// <summary>
        /// NaN means no coordinates. The source-order test relies on such a place being fetched by name
        /// only.
        /// </summary>
        static GeoPlace Cn(string prov, string city, string district, double lat = double.NaN, double lon = double.NaN)
        {
            // CountryCode is fixed to "CN" and Kind to "manual", so ProvidersFor treats the place
            // as Chinese and as chosen by the user.
            return new GeoPlace { Kind = "manual", CountryCode = "CN", Province = prov, City = city, District = district, Lat = lat, Lon = lon };
        }

        // ---------------- 名称规则与地名解析 ----------------

        internal static void Rules(Action<bool, string> check)
        {
            // 区县级名称的提取：没有区县级别（街道/镇）时不显示那么细
            var cases = new[]
            {
                new[] { "呼和浩特市赛罕区", "赛罕区" },
                new[] { "内蒙古自治区呼和浩特市赛罕区", "赛罕区" },
                new[] { "上海市黄浦区", "黄浦区" },
                new[] { "賽罕區", "赛罕区" },            // 繁体要简化得出的结果才是对的
                new[] { "黃浦區", "黄浦区" },
                new[] { "呼和浩特市賽罕區", "赛罕区" },   // 繁简混用
                new[] { "成都市都江堰市", "都江堰市" },   // 县级市：显示市名
                new[] { "四川省成都市都江堰市", "都江堰市" },
                new[] { "东莞市", "东莞市" },             // 无区县级别 → 显示市名，不显示街道
                new[] { "广东省东莞市", "东莞市" },
                new[] { "上海市", "上海市" },             // 直辖市
                new[] { "北京市市辖区", "北京市" },
                new[] { "河南省济源市", "济源市" },
                new[] { "济南市市中区", "市中区" },
                new[] { "广东省广州市天河区", "天河区" },
                new[] { "延边朝鲜族自治州延吉市", "延吉市" },
                new[] { "新疆维吾尔自治区乌鲁木齐市天山区", "天山区" },
                new[] { "中国内蒙古自治区呼和浩特市赛罕区", "赛罕区" },
                new[] { "呼和浩特市赛罕区昭乌达路街道", "赛罕区" }, // 街道不算
                new[] { "吉林省吉林市", "吉林市" },
                new[] { "大兴安岭地区呼玛县", "呼玛县" },
                new[] { "兴安盟科尔沁右翼前旗", "科尔沁右翼前旗" },
                new[] { "Washington", "Washington" },
                new[] { "華盛頓哥倫比亞特區", "华盛顿哥伦比亚特区" },
            };
            // Each failing row is shown as input→actual（应为expected）, calling DistrictOf a second
            // time for the message, so one check reports every wrong case together.
            var wrong = cases.Where(r => PlaceNames.DistrictOf(r[0]) != r[1])
                             .Select(r => r[0] + "→" + PlaceNames.DistrictOf(r[0]) + "（应为" + r[1] + "）").ToList();
            // The label carries the case count, and the wrong rows are appended only on failure.
            check(wrong.Count == 0, "weather names: county-level extraction table (" + cases.Length
                + " cases: 赛罕区, 黄浦区, 县级市, 无区城市, 繁体…)" + (wrong.Count > 0 ? " " + string.Join("; ", wrong) : ""));

            // Null must map to "" just like the empty string, and text that is already Simplified
            // (华盛顿) must come back unchanged.
            check(PlaceNames.Simplify("賽罕區") == "赛罕区" && PlaceNames.Simplify("黃浦區") == "黄浦区"
                && PlaceNames.Simplify("區縣鎮") == "区县镇" && PlaceNames.Simplify("华盛顿") == "华盛顿"
                && PlaceNames.Simplify("") == "" && PlaceNames.Simplify(null) == "",
                  "weather names: Traditional → Simplified (區→区) and empty input");
            // The names accepted as county-level end in 区, 市, 旗 or 县, while 街道, 镇 and "" are
            // rejected. SameCity treats 包头市 and 包头 as one city, and the voting checks depend on
            // that.
            check(PlaceNames.IsCountyLevel("赛罕区") && PlaceNames.IsCountyLevel("都江堰市") && PlaceNames.IsCountyLevel("科尔沁右翼前旗")
                && PlaceNames.IsCountyLevel("呼玛县") && !PlaceNames.IsCountyLevel("昭乌达路街道") && !PlaceNames.IsCountyLevel("莞城镇")
                && !PlaceNames.IsCountyLevel("") && PlaceNames.SameCity("包头市", "包头") && !PlaceNames.SameCity("包头", "呼和浩特"),
                  "weather names: county-level test, street/town rejected, city stems match");

            // 逆地理编码（由坐标得市名）
            var g1 = PlaceLookup.ParseBigDataCloud(J(BdcSaihan));
            // The Traditional locality 賽罕區 must come back as 赛罕区, and Display is expected to
            // prefer the district over the city.
            check(g1.District == "赛罕区" && g1.City == "呼和浩特市" && g1.Province == "内蒙古自治区" && g1.CountryCode == "CN" && g1.Display == "赛罕区",
                  "reverse geocode: 呼和浩特市赛罕区 → shows 赛罕区 (Traditional 賽罕區 normalised)");
            var g2 = PlaceLookup.ParseBigDataCloud(J(BdcHuangpu));
            // Even with the duplicated level-4 上海市, City stays 上海市 and the district comes from the
            // Traditional 黃浦區.
            check(g2.District == "黄浦区" && g2.City == "上海市" && g2.Display == "黄浦区",
                  "reverse geocode: 上海市黄浦区 → shows 黄浦区");
            var g3 = PlaceLookup.ParseBigDataCloud(J(BdcDongguan));
            // District must stay empty because the level-6 name is a street, so Display falls back
            // to 东莞市.
            check(g3.District == "" && g3.City == "东莞市" && g3.Display == "东莞市",
                  "reverse geocode: a city without districts falls back to the city (东莞市), not the street");
            var g4 = PlaceLookup.ParseBigDataCloud(J(BdcDujiangyan));
            // A county-level city at level 6 keeps its own name as District, with its parent city
            // as City.
            check(g4.District == "都江堰市" && g4.City == "成都市", "reverse geocode: county-level city shows its own name");
            var g5 = PlaceLookup.ParseBigDataCloud(J(BdcUs));
            // InChina is false for country code US, and no district is derived from the repeated
            // city/locality name.
            check(g5.CountryCode == "US" && g5.District == "" && g5.City == "Washington" && !g5.InChina,
                  "reverse geocode: outside China keeps the city and never invents a district");

            // OpenStreetMap 回退：取地址中第一个区县级名称
            var g6 = PlaceLookup.ParseNominatim(J(NomSaihan));
            // Both 赛罕区 and 玉泉区 are county-level; the one listed first wins, and the city and
            // province are picked from the same list.
            check(g6.District == "赛罕区" && g6.City == "呼和浩特市" && g6.Province == "内蒙古自治区",
                  "reverse geocode fallback (OpenStreetMap): first county-level name in the address, not the neighbouring 玉泉区");
            var g7 = PlaceLookup.ParseNominatim(J(NomHuangpu));
            // For a municipality, Province and City are both 上海市.
            check(g7.District == "黄浦区" && g7.City == "上海市" && g7.Province == "上海市", "reverse geocode fallback (OpenStreetMap): municipality 上海市黄浦区");
            // An object with no fields must throw FormatException. The flag is set only in that
            // catch, so any other exception type would propagate out of Rules.
            bool m1 = false; try { PlaceLookup.ParseBigDataCloud("{}"); } catch (FormatException) { m1 = true; }
            check(m1, "reverse geocode: an empty answer is rejected instead of showing a blank place");

            // IP 定位服务的解析（兜底用）
            var pc = IpLocator.ParsePconline(J(Pconline));
            // Names are enough for IsChina; HasCoords is false because pconline returns no
            // coordinates.
            check(pc.IsChina && pc.Province == "内蒙古" && pc.City == "包头市" && !pc.HasCoords, "ip service pconline parsed (names only)");
            var ipip = IpLocator.ParseIpip(J(Ipip));
            check(ipip.IsChina && ipip.City == "包头", "ip service ipip.net parsed");
            var bili = IpLocator.ParseBilibili(J(Bilibili));
            check(bili.IsChina && bili.City == "包头" && bili.HasCoords && Math.Abs(bili.Lat - 40.659069) < 1e-6,
                  "ip service bilibili parsed with coordinates");
            var iw = IpLocator.ParseIpwho(J(IpwhoUs));
            // Both the ipwho.is city and region are expected in Simplified form.
            check(iw.Country == "US" && iw.City == "华盛顿哥伦比亚特区" && iw.Province == "哥伦比亚特区",
                  "ip service ipwho.is parsed and its Traditional city name (華盛頓哥倫比亞特區) is simplified");
            var ia = IpLocator.ParseIpApi(J(IpApiUs));
            check(ia.Country == "US" && ia.City == "Sterling" && ia.HasCoords, "ip service ip-api.com parsed");
            var pcf = IpLocator.ParsePconline(J(PconlineForeign));
            // With empty province and city, the country is reported as "??" and the candidate is
            // not Chinese.
            check(!pcf.IsChina && pcf.Country == "??", "ip service pconline: an address outside mainland China is flagged as not-China");
            // success:false must surface as InvalidOperationException rather than a default place.
            bool fail = false; try { IpLocator.ParseIpwho("{\"success\":false,\"message\":\"rate limited\"}"); } catch (InvalidOperationException) { fail = true; }
            check(fail, "ip service failure is an error, never a hard-coded city");

            // IP 定位投票
            int voters; bool disc;
            // Three domestic candidates in service order: pconline, ipip.net, bilibili.
            var domestic = new System.Collections.Generic.List<IpCandidate> {
                IpLocator.ParsePconline(J(Pconline)), IpLocator.ParseIpip(J(Ipip)), IpLocator.ParseBilibili(J(Bilibili)) };
            // The second argument is the China time-zone flag. voters receives how many candidates
            // agreed with the pick, and disc whether foreign answers were dropped.
            var pick = IpLocator.Vote(domestic, true, out voters, out disc);
            // 包头市 and 包头 count as one city, so voters is 3. Coordinates come from bilibili, the
            // only agreeing candidate that has them.
            check(pick != null && pick.City.StartsWith("包头") && voters == 3 && !disc && pick.HasCoords,
                  "ip vote: three domestic services agree (包头市 / 包头 are the same city), coordinates taken from the one that has them");
            var mixed = new System.Collections.Generic.List<IpCandidate> { IpLocator.ParseIpwho(J(IpwhoUs)), IpLocator.ParseIpApi(J(IpApiUs)) };
            mixed.AddRange(domestic);
            // The two foreign answers are first in the list, but with the China flag set they are
            // dropped, so disc is true.
            pick = IpLocator.Vote(mixed, true, out voters, out disc);
            check(pick != null && pick.IsChina && pick.City.StartsWith("包头") && disc, "ip vote: on a China time zone the foreign answers (proxy / VPN exit, e.g. 華盛頓) are discarded");
            // When only foreign answers exist, they are kept, and disc stays false.
            pick = IpLocator.Vote(new System.Collections.Generic.List<IpCandidate> { IpLocator.ParseIpwho(J(IpwhoUs)), IpLocator.ParseIpApi(J(IpApiUs)) }, true, out voters, out disc);
            check(pick != null && pick.Country == "US" && !disc, "ip vote: with only foreign answers they are used (nothing better exists)");
            // Without the China flag nothing is dropped; the three Chinese votes outnumber the two
            // US ones, so voters is 3.
            pick = IpLocator.Vote(mixed, false, out voters, out disc);
            check(pick != null && pick.IsChina && voters == 3 && !disc, "ip vote: a non-China time zone does not discard anything; the majority still wins");
            // Handmade candidates: a, b, c with 呼和浩特市, 包头市, 包头.
            var split = new System.Collections.Generic.List<IpCandidate> {
                new IpCandidate { Service = "a", Country = "CN", Province = "内蒙古", City = "呼和浩特市" },
                new IpCandidate { Service = "b", Country = "CN", Province = "内蒙古", City = "包头市" },
                new IpCandidate { Service = "c", Country = "CN", Province = "内蒙古", City = "包头" }
            };
            // b and c agree through SameCity, so 包头 wins with 2 voters against 1.
            var pick2 = IpLocator.Vote(split, true, out voters, out disc);
            check(pick2.City.StartsWith("包头") && voters == 2, "ip vote: the majority city wins");
            // Removing c leaves a 1-to-1 tie between a and b.
            split.RemoveAt(2);
            var pick3 = IpLocator.Vote(split, true, out voters, out disc);
            // The tie goes to a, the candidate listed first.
            check(pick3.City == "呼和浩特市", "ip vote: a tie goes to the higher-priority service");
            // An empty list yields null instead of throwing.
            check(IpLocator.Vote(new System.Collections.Generic.List<IpCandidate>(), true, out voters, out disc) == null, "ip vote: no candidates → no result");

            // 腾讯天气解析（本机换算：℃、km/h、24 小时制时间）
            var place = Cn("内蒙古自治区", "呼和浩特市", "赛罕区", 40.79, 111.69);
            // Today is passed explicitly so the forecast filtering does not depend on the clock.
            // City comes from the place's district, not from the answer.
            var t1 = WeatherService.ParseTencent(place, J(TencentJson), new DateTime(2026, 10, 25));
            // weather_code '07' maps to 61, update_time in yyyyMMddHHmm form becomes "MM-dd
            // HH:mm", and Wind must equal BeaufortKmh of the wind_power text.
            check(t1.Source == "腾讯天气" && t1.Temperature == 8 && t1.Humidity == 87
                  && t1.Code == 61 && t1.Time == "10-25 16:55" && t1.City == "赛罕区"
                  && Math.Abs(t1.Wind - WeatherService.BeaufortKmh("3-4")) < 1e-9,
                  "weather source 腾讯天气: current conditions, 小雨 → rain, observation time");
            // Entry '0' lies before today and is dropped, leaving two days: day code '07' gives 61
            // with max 10 and min 3, and '01' gives 2.
            check(t1.Days.Count == 2 && t1.Days[0].Date == new DateTime(2026, 10, 25) && t1.Days[0].Max == 10 && t1.Days[0].Min == 3 && t1.Days[0].Code == 61
                  && t1.Days[1].Code == 2, "weather source 腾讯天气: forecast starts today (yesterday's entry dropped)");
            // A level range "3-4" must land between 19 and 21 km/h, "<3" must still be positive,
            // and an empty level gives 0.
            check(WeatherService.BeaufortKmh("3-4") > 19 && WeatherService.BeaufortKmh("3-4") < 21
                  && WeatherService.BeaufortKmh("<3") > 0 && WeatherService.BeaufortKmh("") == 0, "weather source 腾讯天气: wind level → km/h");

            // met.no / wttr.in 解析
            var t2 = WeatherService.ParseMetNo(place, J(MetNoJson), 8);
            // With offset 8, 08:00Z shows as 16:00 local. 3.0 m/s × 3.6 = 10.8 km/h. The cloudy
            // symbol from next_1_hours gives 3.
            check(t2.Source == "met.no" && t2.Temperature == 9.1 && t2.Humidity == 68 && Math.Abs(t2.Wind - 10.8) < 1e-9
                  && t2.Code == 3 && t2.Time == "10-25 16:00", "weather source met.no: current conditions (m/s → km/h, local time)");
            // Local day 1 holds 16:00 (9.1) and 22:00 (12.0), so min 9.1 and max 12. Day 2 holds
            // 04:00 (6.0), 10:00 (3.0), 16:00 (7.0) and 22:00 (13.0), so min 3 and max 13. Its
            // code 2 matches the 10:00 partlycloudy_day entry, the closest to midday.
            check(t2.Days.Count == 2 && t2.Days[0].Max == 12 && t2.Days[0].Min == 9.1 && t2.Days[1].Max == 13 && t2.Days[1].Min == 3
                  && t2.Days[1].Code == 2, "weather source met.no: daily min/max grouped by local date, midday symbol");
            var t3 = WeatherService.ParseWttr(place, J(WttrJson));
            // Current code 266 maps to 51, "09:06 AM" becomes "09:06", and windspeedKmph passes
            // through as 12. The daily codes come from the 1200 entries: 113 gives 0 and 119 gives
            // 3.
            check(t3.Source == "wttr.in" && t3.Temperature == 8 && t3.Humidity == 68 && t3.Wind == 12
                  && t3.Code == 51 && t3.Time == "10-25 09:06" && t3.Days.Count == 2 && t3.Days[0].Code == 0 && t3.Days[1].Code == 3,
                  "weather source wttr.in: current conditions and 3-day forecast");
            // The Open-Meteo parser takes a display name instead of a GeoPlace; the time "T16:45"
            // becomes "10-25 16:45".
            var t4 = WeatherService.Parse("赛罕区", J(OpenMeteoJson));
            check(t4.Temperature == 8.4 && t4.Code == 3 && t4.Days.Count == 2 && t4.Time == "10-25 16:45",
                  "weather source Open-Meteo: current conditions and forecast");

            // A temperature of 999 must raise FormatException instead of being shown.
            bool e1 = false; try { WeatherService.ParseTencent(place, J("{'status':200,'data':{'observe':{'degree':'999','humidity':'87','weather_code':'07','update_time':'202610251655','wind_power':'3'}}}"), DateTime.Today); } catch (FormatException) { e1 = true; }
            check(e1, "weather sources: an impossible temperature is rejected instead of displayed");
            // An answer whose status is 500 and which has no data must also raise FormatException.
            bool e2 = false; try { WeatherService.ParseTencent(place, J("{'status':500,'message':'x'}"), DateTime.Today); } catch (FormatException) { e2 = true; }
            check(e2, "weather sources: an error answer is rejected");

            // 天气码映射
            check(WeatherService.TencentCode("07") == 61 && WeatherService.TencentCode("18") == 45
                  && WeatherService.TencentCode("53") == 102 && WeatherService.TencentCode("04") == 95
                  && WeatherService.TencentCode("zz") == 3,
                  "weather code mapping: Tencent");
            // Day and night variants share the code of their base symbol, for example
            // partlycloudy_night giving 2.
            check(WeatherService.MetNoCode("lightrain_day") == 61 && WeatherService.MetNoCode("heavyrainandthunder") == 95
                  && WeatherService.MetNoCode("partlycloudy_night") == 2
                  && WeatherService.MetNoCode("sleet") == 68 && WeatherService.MetNoCode("fog") == 45
                  && WeatherService.MetNoCode("clearsky_night") == 0 && WeatherService.MetNoCode("snowshowers_day") == 85,
                  "weather code mapping: met.no");
            // wttr.in numeric codes are mapped onto the same code space as the other sources.
            check(WeatherService.WwoCode(113) == 0 && WeatherService.WwoCode(296) == 61 && WeatherService.WwoCode(389) == 95
                  && WeatherService.WwoCode(248) == 45 && WeatherService.WwoCode(122) == 3 && WeatherService.WwoCode(338) == 75,
                  "weather code mapping: wttr.in");
            // 101 and 102 must have their own labels, while 61 and 0 keep 雨 and 晴.
            check(WeatherWindow.Description(101) == "沙尘" && WeatherWindow.Description(102) == "霾"
                  && WeatherWindow.Description(61) == "雨" && WeatherWindow.Description(0) == "晴", "weather code mapping: dust and haze labels, existing labels unchanged");

            // 源顺序
            Func<GeoPlace, string> names = p => string.Join(">", WeatherService.ProvidersFor(p).Select(x => x.Name));
            // A Chinese place with coordinates gets Tencent first, followed by the three
            // coordinate-based sources.
            check(names(place) == "腾讯天气>Open-Meteo>met.no>wttr.in", "weather source order in China: 腾讯天气 → Open-Meteo → met.no → wttr.in (" + names(place) + ")");
            // A US place never gets the Tencent source.
            check(names(new GeoPlace { CountryCode = "US", City = "Washington", Lat = 38.9, Lon = -77 }) == "Open-Meteo>met.no>wttr.in",
                  "weather source order elsewhere: Open-Meteo → met.no → wttr.in; the Chinese source is not used");
            // Without coordinates, only Tencent remains, because it is queried by name.
            check(names(Cn("内蒙古", "包头市", "", double.NaN, double.NaN)) == "腾讯天气",
                  "a Chinese place without coordinates can still be read by name");
            // With coordinates but no country or names, Tencent is left out.
            check(names(new GeoPlace { Lat = 31.2, Lon = 121.4 }) == "Open-Meteo>met.no>wttr.in",
                  "a place with coordinates but no name uses the coordinate-based sources");

            // ---------------- 刷新间隔与退避（确定性，无 IO） ----------------
            check(WeatherWindow.NextDelay(0, 0.5).TotalMinutes >= 18 && WeatherWindow.NextDelay(0, 1).TotalMinutes <= 22
                  && WeatherWindow.NextDelay(0, 0).TotalMinutes >= 17.9, "weather refresh: about every 20 minutes after a success (±10%)");
            // At jitter 0.5 the backoff is exact: it doubles 1, 2, 4, 8 and then stays capped at
            // 15 from five failures on, even at 50.
            check(WeatherWindow.NextDelay(1, 0.5).TotalMinutes == 1 && WeatherWindow.NextDelay(2, 0.5).TotalMinutes == 2
                  && WeatherWindow.NextDelay(3, 0.5).TotalMinutes == 4 && WeatherWindow.NextDelay(4, 0.5).TotalMinutes == 8
                  && WeatherWindow.NextDelay(5, 0.5).TotalMinutes == 15 && WeatherWindow.NextDelay(50, 0.5).TotalMinutes == 15,
                  "weather refresh: exponential backoff 1, 2, 4, 8, 15 minutes");
            // Lower jitter gives a shorter delay. The cap of 15 may grow to at most 18 (+20%), and
            // 1 minute may shrink to no less than 0.79.
            check(WeatherWindow.NextDelay(3, 0).TotalMinutes < WeatherWindow.NextDelay(3, 1).TotalMinutes && WeatherWindow.NextDelay(5, 1).TotalMinutes <= 18.0001
                  && WeatherWindow.NextDelay(1, 0).TotalMinutes >= 0.79,
                  "weather refresh: backoff is jittered and capped");

            // 手动指定地点
            var s1 = new Settings();
            // A fresh Settings has manual mode off, so no manual place.
            check(s1.ManualPlace() == null, "manual place: off by default");
            s1.WeatherManual = true; s1.ManualProvince = "内蒙古自治区"; s1.ManualCity = "呼和浩特市";
            s1.ManualDistrict = "赛罕区"; s1.ManualLat = 40.79; s1.ManualLon = 111.69;
            // ManualPlace is built from the manual province, city, district and coordinates.
            var manual = s1.ManualPlace();
            // Display prefers the district, Kind is "manual", and the CN fields make InChina true.
            check(manual != null && manual.Display == "赛罕区" && manual.Kind == "manual" && manual.HasCoords && manual.InChina,
                  "manual place: county name and coordinates come from the settings");
            // Coordinates of 0,0 count as none, so the place is read by name through Tencent only.
            s1.ManualLat = 0; s1.ManualLon = 0;
            manual = s1.ManualPlace();
            check(manual != null && !manual.HasCoords && names(manual) == "腾讯天气", "manual place without coordinates is read by name");
            // With all three names empty, ManualPlace is null even though WeatherManual is still
            // on.
            s1.ManualDistrict = ""; s1.ManualCity = ""; s1.ManualProvince = "";
            check(s1.ManualPlace() == null, "manual place: empty selection is ignored");
        }

        // ---------------- 异步读取：降级、兜底、缓存、定位、搜索 ----------------

        /// <summary>测试用天气服务：网络由 net 模拟，locator 模拟 Windows 系统定位，store 可注入</summary>
        static WeatherService Make(Func<string, CancellationToken, Task<string>> net,
                                   Func<CancellationToken, Task<GeoPlace>> locator = null,
                                   IWeatherStore store = null, bool system = false, GeoPlace manual = null)
        {
            // When no locator is given, a completed null task stands for "no system fix".
            return new WeatherService(net, locator ?? (_ => Task.FromResult<GeoPlace>(null)), store)
            {
                // Every service built here behaves as if on a China time zone, so foreign IP
                // answers are dropped whenever Chinese ones exist.
                ExpectChina = () => true,
                UseSystemLocation = () => system,
                ManualSource = () => manual?.Clone()
            };
        }

        /// <summary>按请求地址分发的 IP 定位回答（测试用）</summary>
        static string Ip(string url)
        {
            // Answers by host substring, and returns null for anything else so the caller can go
            // on to the weather URLs.
            if (url.Contains("pconline")) return J(Pconline);
            if (url.Contains("ipip.net")) return J(Ipip);
            if (url.Contains("bilibili")) return J(Bilibili);
            if (url.Contains("ipwho.is")) return J(IpwhoUs);
            if (url.Contains("ip-api.com")) return J(IpApiUs);
            return null;
        }

        /// <summary>以今天为观测日的腾讯天气答复（预报含昨天、今天、明天）</summary>
        static string TencentNow()
        {
            // The answer is built from today's date so ParseTencent keeps today and tomorrow and
            // drops only yesterday.
            var t = DateTime.Today;
            Func<int, string> d = off => t.AddDays(off).ToString("yyyy-MM-dd");
            return J("{'status':200,'message':'OK','data':{'observe':{'degree':'8','humidity':'87','weather_code':'07','update_time':'" + t.ToString("yyyyMMdd") + "1655','wind_power':'3-4','weather':'小雨'},'forecast_24h':{'0':{'time':'" + d(-1) + "','day_weather_code':'02','night_weather_code':'07','max_degree':'12','min_degree':'4'},'1':{'time':'" + d(0) + "','day_weather_code':'07','night_weather_code':'01','max_degree':'10','min_degree':'3'},'2':{'time':'" + d(1) + "','day_weather_code':'01','night_weather_code':'00','max_degree':'14','min_degree':'2'}}}}");
        }

        /// <summary>
        /// Scenarios run one after another. Each builds its own service and delegate, but some
        /// share the urls list, which is cleared before reuse.
        /// </summary>
        internal static async Task Run(Action<bool, string> check)
        {
            // HedgeMs and RequestTimeoutMs are static, so they are saved here and put back in
            // finally for any later tests.
            var oldHedge = WeatherService.HedgeMs; var oldTimeout = WeatherService.RequestTimeoutMs;
            try
            {
                // ---- 降级：腾讯天气失败 → Open-Meteo 成功；后续源不访问 ----
                var urls = new System.Collections.Generic.List<string>();
                // Fallback scenario: Tencent fails, Open-Meteo answers, and any other weather URL
                // throws.
                var fb = Make(async (url, ct) =>
                {
                    // Requests can overlap (several IP services, hedged sources), so additions to
                    // the shared list are locked.
                    lock (urls) urls.Add(url);
                    // Yielding makes every answer complete asynchronously, as a real network call
                    // would.
                    await Task.Yield();
                    var ip = Ip(url);
                    if (ip != null) return ip;
                    // A 503 from Tencent makes the service move to the next source.
                    if (url.Contains("wis.qq.com")) throw new System.IO.IOException("HTTP 503");
                    if (url.Contains("open-meteo")) return J(OpenMeteoJson);   // 顺序 腾讯→Open-Meteo→met.no→wttr.in
                    // Any other URL fails with its own text, so a request to met.no or wttr.in
                    // could not succeed; the check also confirms none was made.
                    throw new System.IO.IOException("unexpected " + url);
                });
                // true forces a read, so no cache decides the outcome.
                var d1 = await fb.ReadAsync(true);
                int tencentIndex = urls.FindIndex(u => u.Contains("wis.qq.com")), openMeteoIndex = urls.FindIndex(u => u.Contains("open-meteo"));
                // Open-Meteo must be requested after Tencent, and neither later source may appear
                // among the URLs.
                check(d1.Source == "Open-Meteo" && tencentIndex >= 0 && openMeteoIndex > tencentIndex && !urls.Any(u => u.Contains("met.no") || u.Contains("wttr.in")),
                      "weather fallback: 腾讯天气 failed → Open-Meteo answered; later sources were not touched");
                // LastReport names each source and its outcome but must contain no "http".
                check(fb.LastReport.Contains("腾讯天气 失败") && fb.LastReport.Contains("Open-Meteo 成功") && !fb.LastReport.Contains("http"),
                      "weather fallback: the report names each step without URLs");
                // Because the three domestic IP services agree, the two foreign ones must never be
                // requested.
                check(urls.Count(u => u.Contains("pconline") || u.Contains("ipip.net") || u.Contains("bilibili")) == 3
                      && !urls.Any(u => u.Contains("ipwho.is") || u.Contains("ip-api.com")),
                      "ip location: three domestic services agree, so the foreign ones are never asked");
                // The place comes from the IP vote, shown as 包头市 from pconline, and PlaceSource
                // mentions IP.
                check(d1.Place != null && d1.Place.Kind == "ip" && d1.Place.Display == "包头市" && d1.PlaceSource.Contains("IP") && !(d1.Place.Note ?? "").Contains("x"),
                      "ip location: result is marked approximate (网络 IP)");

                // ---- 区县无数据 → 改用市级并标明 ----
                var qqUrls = new System.Collections.Generic.List<string>();
                // A place whose county gets no data from the Tencent source.
                var place = Cn("内蒙古自治区", "包头市", "土默特右旗", 40.57, 110.53);
                // Fetch is called with a single provider, so no location lookup happens and every
                // URL belongs to Tencent.
                var r1 = await WeatherService.Fetch(WeatherService.Tencent, place, async (url, ct) =>
                {
                    qqUrls.Add(url); await Task.Yield();
                    // A URL ending in "county=" is the city-level retry. The county request gets
                    // an answer with every observation field empty.
                    return url.EndsWith("county=") ? TencentNow()
                        : J("{'status':200,'message':'OK','data':{'observe':{'degree':'','humidity':'','update_time':'','weather_code':'','wind_power':''}}}");
                }, CancellationToken.None);
                // The first URL carries the escaped county, and the second has no county value.
                // The city-level result is labelled 市级.
                check(r1.Source == "腾讯天气（市级）" && r1.Temperature == 8 && qqUrls.Count == 2
                      && qqUrls[0].Contains("county=" + Uri.EscapeDataString("土默特右旗")) && !qqUrls[1].Contains("county=%"),
                      "weather source 腾讯天气: no data for the county → the city-level answer is used and labelled 市级");

                // ---- 正常的区县：一次请求 ----
                qqUrls.Clear();
                // A county with data must be answered by its first request.
                var r1b = await WeatherService.Fetch(WeatherService.Tencent, Cn("内蒙古自治区", "呼和浩特市", "赛罕区", 40.79, 111.69),
                    async (url, ct) => { qqUrls.Add(url); await Task.Yield(); return TencentNow(); }, CancellationToken.None);
                // A single request shows that no city-level retry was made.
                check(r1b.Source == "腾讯天气" && qqUrls.Count == 1, "weather source 腾讯天气: a county with data needs exactly one request");

                // ---- 慢源未响应不阻塞下一个源（对冲请求，慢源 20s） ----
                WeatherService.HedgeMs = 60;
                // Set only if the slow Tencent request is cancelled through its token.
                bool slowCancelled = false;
                // With HedgeMs at 60, Open-Meteo should start long before the 20-second Tencent
                // delay ends.
                var fb2 = Make(async (url, ct) =>
                {
                    var ip = Ip(url);
                    if (ip != null) return ip;
                    if (url.Contains("wis.qq.com"))
                    {
                        // The delay observes ct, so cancelling the losing request ends it early
                        // and the catch records that.
                        try { await Task.Delay(20000, ct); }
                        catch (OperationCanceledException) { slowCancelled = true; throw; }
                        // Reached only if the 20 seconds pass without cancellation.
                        return TencentNow();
                    }
                    if (url.Contains("open-meteo")) return J(OpenMeteoJson);
                    throw new System.IO.IOException("x");
                });
                // The stopwatch proves the read did not wait for the slow source.
                var swq = System.Diagnostics.Stopwatch.StartNew();
                var dq = await fb2.ReadAsync(true);
                // Gives the cancelled Tencent task time to run its catch before slowCancelled is
                // read.
                await Task.Delay(100);
                // Under 5 seconds, Open-Meteo wins, and the slow request was cancelled.
                check(dq.Source == "Open-Meteo" && swq.ElapsedMilliseconds < 5000 && slowCancelled,
                      "weather fallback: a slow source does not block the next one (hedged), and the loser is cancelled");

                // ---- 所有源失败：报错并保留上一次成功的结果；重启后作为过期数据恢复 ----
                bool failing = false;
                // An in-memory store stands in for the disk, so the restart checks can read back
                // exactly what was saved.
                var store = new MemoryWeatherStore();
                // While failing is false, IP services and Tencent answer; once it is set, every
                // request times out.
                var svc9 = Make(async (url, ct) =>
                {
                    await Task.Yield();
                    // The flag also fails the IP services, so nothing at all succeeds.
                    if (failing) throw new TimeoutException("t");
                    var ip = Ip(url);
                    if (ip != null) return ip;
                    if (url.Contains("wis.qq.com")) return TencentNow();
                    throw new System.IO.IOException("x");
                }, store: store);
                // The first read succeeds and fills both the service cache and the store.
                var d2 = await svc9.ReadAsync(true);
                // The result names Tencent, comes from a place voted from IP, is not stale, and
                // has an update time.
                check(d2.Source == "腾讯天气" && d2.City == "包头市" && !d2.Stale && d2.Updated != default(DateTime),
                      "weather read: Tencent answers first in China, reading carries source and update time");
                // From here on every request fails.
                failing = true;
                WeatherException we = null;
                // Only WeatherException is caught; any other type would end Run.
                try { await svc9.ReadAsync(true); } catch (WeatherException ex) { we = ex; }
                // The error lists reasons containing 失败, while Cached still holds the earlier
                // temperature of 8.
                check(we != null && we.Reasons.Any(r => r.Contains("失败")) && svc9.Cached != null && svc9.Cached.Temperature == 8,
                      "weather read: when every source fails an error with reasons is raised and the last good reading is kept");
                // A new service with only the store stands for a restart; its Cached must come
                // from the store.
                var restored = new WeatherService(null, null, store).Cached;
                // The restored reading is marked stale but keeps the temperature, city, update
                // time and at least one forecast day.
                check(restored != null && restored.Stale && restored.Temperature == 8 && restored.City == "包头市" && restored.Updated != default(DateTime)
                      && restored.Days.Count >= 1,
                      "weather cache: last good reading and place are restored from disk as stale data after a restart");
                // The coordinates are bilibili's 40.659069 and 109.816322 rounded to 40.66 and
                // 109.82. Neither IP address from the fixtures may appear anywhere in the
                // serialised cache.
                check(store.Data != null && store.Data.Coords == "40.66,109.82" && !string.IsNullOrEmpty(store.Data.PlaceAt)
                      && !JsonHas(store.Data, "203.0.113.56") && !JsonHas(store.Data, "203.0.113.50"),
                      "weather cache: stores rounded coordinates only, never the IP address");
                // 重启时离线：第一次启动就应有缓存可显示
                var fresh = Make(async (url, ct) => { await Task.Yield(); throw new System.IO.IOException("offline"); }, store: store);
                // Every request fails, as when the machine starts offline.
                WeatherException e3 = null;
                // A non-forced read, as at startup.
                try { await fresh.ReadAsync(false); } catch (WeatherException ex) { e3 = ex; }
                // The read still throws, but Cached already holds the stale reading from the
                // store.
                check(e3 != null && fresh.Cached != null && fresh.Cached.Stale && fresh.Cached.Temperature == 8,
                      "weather cache: offline at startup still has the stale reading to show (stale reading is not reported as fresh)");

                // ---- 系统定位成功：不查询 IP；得到黄浦区 ----
                urls.Clear();
                // The system fix has an accuracy of 90 and is reverse-geocoded through
                // bigdatacloud into 黄浦区.
                var d3 = await Make(async (url, ct) =>
                {
                    lock (urls) urls.Add(url);
                    await Task.Yield();
                    // BigDataCloud gives the Huangpu answer for the system coordinates.
                    if (url.Contains("bigdatacloud")) return J(BdcHuangpu);
                    if (url.Contains("wis.qq.com")) return TencentNow();
                    throw new System.IO.IOException("x");
                }, locator: _ => Task.FromResult(new GeoPlace { Kind = "system", Lat = 31.2318, Lon = 121.4846, Accuracy = 90 }),
                    system: true).ReadAsync(true);
                // First throws if Tencent was never asked, which would also fail the scenario.
                var qqUrl = urls.First(u => u.Contains("wis.qq.com"));
                // The place keeps Kind "system", shows the reverse-geocoded 黄浦区, and no IP service
                // is requested.
                check(d3.Place.Kind == "system" && d3.City == "黄浦区" && d3.PlaceSource == "Windows 定位"
                      && !urls.Any(u => u.Contains("pconline") || u.Contains("ipwho")),
                      "location: Windows location wins, no IP service is asked, shows 黄浦区");
                // The Tencent URL carries the escaped district and province taken from the reverse
                // geocode.
                check(qqUrl.Contains("county=" + Uri.EscapeDataString("黄浦区"))
                      && qqUrl.Contains("province=" + Uri.EscapeDataString("上海市")),
                      "location: the weather lookup uses the district name from the reverse geocode");

                // ---- 系统定位拿到坐标但地名查不到 → 按坐标取天气，显示所在位置 ----
                var svc4 = Make(async (url, ct) =>
                {
                    // Only Open-Meteo answers; reverse geocoding and Tencent both fail.
                    await Task.Yield();
                    if (url.Contains("open-meteo")) return J(OpenMeteoJson);
                    throw new System.IO.IOException("down");
                }, locator: _ => Task.FromResult(new GeoPlace { Kind = "system", Lat = 31.2318, Lon = 121.4846, Accuracy = 30 }),
                    system: true);
                // The system fix has accuracy 30, so it is trusted even though no name can be
                // found.
                var d4 = await svc4.ReadAsync(true);
                // Weather comes by coordinates, the city shows as 所在位置, and the report says the
                // fix could not be resolved into a name.
                check(d4.Source == "Open-Meteo" && d4.City == "所在位置" && svc4.LastReport.Contains("无法解析为地名"),
                      "location: if the fix cannot be turned into a name, coordinates still give weather (name shown as 所在位置)");

                // ---- Windows 定位不可用 → 回退 IP 投票 ----
                var svc5 = Make(async (url, ct) =>
                {
                    // IP services and Tencent answer, so only the source of the location varies.
                    await Task.Yield();
                    var ip = Ip(url);
                    if (ip != null) return ip;
                    if (url.Contains("wis.qq.com")) return TencentNow();
                    throw new System.IO.IOException("x");
                }, locator: _ => Task.FromResult<GeoPlace>(null), system: true);
                // The locator returns null, as when Windows location is off, denied or has
                // nothing.
                var d5 = await svc5.ReadAsync(true);
                // The place comes from the IP vote, and the report says Windows location was
                // unavailable.
                check(d5.Place.Kind == "ip" && svc5.LastReport.Contains("Windows 定位不可用"), "location: Windows location unavailable (off / denied / no data) → IP vote");
                // This locator throws synchronously instead of returning a faulted task; the read
                // must still succeed.
                var d6b = await Make(async (url, ct) =>
                {
                    await Task.Yield();
                    var ip = Ip(url);
                    if (ip != null) return ip;
                    if (url.Contains("wis.qq.com")) return TencentNow();
                    throw new System.IO.IOException("x");
                }, locator: _ => throw new InvalidOperationException("boom"), system: true).ReadAsync(true);
                // The exception is absorbed and the IP vote takes over.
                check(d6b.Place.Kind == "ip", "location: a crashing location provider falls back to IP");

                // ---- 系统精度很差（按 IP 退化）→ 不信任，走 IP 投票 ----
                var d8 = await Make(async (url, ct) =>
                {
                    // Same answers as before; only the accuracy of the system fix differs.
                    await Task.Yield();
                    var ip = Ip(url);
                    if (ip != null) return ip;
                    if (url.Contains("wis.qq.com")) return TencentNow();
                    throw new System.IO.IOException("x");
                }, locator: _ => Task.FromResult(new GeoPlace { Kind = "system", Lat = 10, Lon = 10, Accuracy = 900_000 }),
                    system: true).ReadAsync(true);
                // An accuracy of 900_000 is far worse than the 50 km named in the label, so the
                // fix is ignored and IP is used.
                check(d8.Place.Kind == "ip", "location: an IP-grade Windows fix (accuracy worse than 50 km) is not trusted");

                // ---- 国际（有代理/VPN 的出口归属地）：服务商投票——ipwho.is 等海外答复在境内时区被排除 ----
                urls.Clear();
                // Only pconline answers among the domestic services, which makes the service ask
                // the foreign ones too.
                var dus = await Make(async (url, ct) =>
                {
                    lock (urls) urls.Add(url);
                    await Task.Yield();
                    if (url.Contains("pconline")) return J(Pconline);
                    // A 429 and a timeout take ipip.net and bilibili out of the vote.
                    if (url.Contains("ipip.net")) throw new System.IO.IOException("HTTP 429");
                    if (url.Contains("bilibili")) throw new TimeoutException("t");
                    if (url.Contains("ipwho.is")) return J(IpwhoUs);
                    if (url.Contains("ip-api.com")) return J(IpApiUs);
                    if (url.Contains("wis.qq.com")) return TencentNow();
                    throw new System.IO.IOException("x");
                }).ReadAsync(true);
                // The foreign answers are requested but dropped, the place stays 包头市, and its Note
                // mentions 代理.
                check(dus.Place.Display == "包头市" && dus.Place.Note.Contains("代理") && urls.Any(u => u.Contains("ipwho.is")),
                      "ip location behind a proxy/VPN: foreign exit-node answers are ignored in favour of the Chinese service; the user is told");
                // pconline has no coordinates, so the place either has none or has coordinates
                // north of 30 looked up by name, never Washington's.
                check(!dus.Place.HasCoords || dus.Place.Lat > 30, "ip location: when no service returned coordinates they are looked up by city name (or the name alone is used)");

                // ---- 手动指定地点：只有 1 次天气请求；IP / 系统定位都不查询 ----
                urls.Clear();
                // A manual place with coordinates, together with system location switched on.
                var d10 = await Make(async (url, ct) =>
                {
                    lock (urls) urls.Add(url);
                    await Task.Yield();
                    if (url.Contains("wis.qq.com")) return TencentNow();
                    throw new System.IO.IOException("x");
                }, system: true, manual: Cn("内蒙古自治区", "呼和浩特市", "赛罕区", 40.79, 111.69)).ReadAsync(true);
                // Exactly one URL, the Tencent one with the manual county, proves that neither IP
                // services nor reverse geocoding were used.
                check(d10.City == "赛罕区" && d10.Place.Kind == "manual" && urls.Count == 1 && urls[0].Contains("county=" + Uri.EscapeDataString("赛罕区")),
                      "manual place: exactly one request (weather), no IP or system location, shows 赛罕区");

                // ---- 不刷屏：20 分钟内读缓存；网络变化后重新取 ----
                urls.Clear();
                // Shared URL log for the cache and network-change checks.
                var svcq = Make(async (url, ct) =>
                {
                    lock (urls) urls.Add(url);
                    await Task.Yield();
                    var ip = Ip(url);
                    if (ip != null) return ip;
                    if (url.Contains("wis.qq.com")) return TencentNow();
                    throw new System.IO.IOException("x");
                });
                // A forced first read locates and fetches, and leaves a fresh cache behind.
                await svcq.ReadAsync(true);
                // The baseline used to count requests made by later reads.
                int countAfterFirst = urls.Count;
                // A non-forced read right after a fresh fetch must make no request.
                await svcq.ReadAsync(false);       // 20 分钟缓存命中，零请求
                // Equal counts show the read came from the cache.
                check(urls.Count == countAfterFirst,
                      "no spam: a second read within 20 minutes is served from the cache without any request");
                // NetworkChanged must make the next non-forced read skip the cache and locate
                // again, which is shown by a new pconline request after countAfterFirst.
                svcq.NetworkChanged();
                // The first non-forced read after NetworkChanged.
                await svcq.ReadAsync(false);       // 应放行重新取
                // Only URLs after the baseline are examined, so the pconline request found there
                // must come from this read.
                check(urls.Count > countAfterFirst && urls.Skip(countAfterFirst).Any(u => u.Contains("pconline")),
                      "network change / wake from sleep: location is determined again and weather refetched");

                // ---- 搜索：县 + 市 + 省 ----
                var found = await PlaceLookup.SearchAsync(async (url, ct) =>
                {
                    // Nominatim and Open-Meteo both answer; any other URL fails.
                    await Task.Yield();
                    if (url.Contains("nominatim")) return J(NominatimSearch);
                    if (url.Contains("open-meteo")) return J(OpenMeteoSearch);
                    throw new System.IO.IOException("x");
                }, "赛罕区");
                // The Nominatim hit with full county, city, province and coordinates comes first,
                // and every candidate is marked manual.
                check(found.Count >= 2 && found[0].District == "赛罕区" && found[0].City == "呼和浩特市"
                      && found[0].Province == "内蒙古自治区" && found[0].HasCoords && found.All(f => f.Kind == "manual"),
                      "place search: 赛罕区 → 呼和浩特市赛罕区 first (with coordinates), other candidates listed");
                // Nominatim times out, so only the Open-Meteo search can answer.
                var found2 = await PlaceLookup.SearchAsync(async (url, ct) =>
                {
                    await Task.Yield();
                    if (url.Contains("nominatim")) throw new TimeoutException("t");
                    return J(OpenMeteoSearch);
                }, "赛罕");
                // At least one CN candidate must still come from Open-Meteo.
                check(found2.Count >= 1 && found2.Any(f => f.CountryCode == "CN"), "place search: one search service down → the other still answers");
                // When both searches fail, the result is an empty list and the exception does not
                // escape.
                check((await PlaceLookup.SearchAsync(async (url, ct) => { await Task.Yield(); throw new System.IO.IOException("x"); }, "赛罕")).Count == 0,
                      "place search: both down → empty list, no exception");
                // Collects the search URLs to check how the query text was rewritten.
                var qs = new System.Collections.Generic.List<string>();
                // Empty answers are enough here; only the query text matters.
                await PlaceLookup.SearchAsync(async (url, ct) => { qs.Add(url); await Task.Yield(); return "[]"; }, "呼和浩特市赛罕区");
                // 呼和浩特市赛罕区 must be searched as "赛罕区 呼和浩特市", district first and then city.
                check(qs.Any(u => u.Contains(Uri.EscapeDataString("赛罕区 呼和浩特市"))), "place search: a full address is reduced to 'district city' for the name lookup");
            }
            finally
            {
                // Runs even if a scenario throws, so the static settings are always restored.
                WeatherService.HedgeMs = oldHedge; WeatherService.RequestTimeoutMs = oldTimeout;
            }
        }

        /// <summary>
        /// Serialises the whole cache record so a value is found in any field, nested ones
        /// included.
        /// </summary>
        static bool JsonHas(WeatherCacheData d, string text)
        {
            return new JavaScriptSerializer().Serialize(d).Contains(text);
        }
    }
}
