/*
 * Turns a server's region code into a display label in the UI language. For picks the region's row
 * from a static map keyed by code and chooses the entry for the culture's two-letter language. It
 * then passes that entry to WithIndex so that several servers in the same place get distinct
 * numbers. Servers whose region is absent from the map get the API's label, or their server name,
 * unnumbered.
 */
using System.Globalization;

namespace GalleRa.Core.Models;

/// <summary>
/// AWS region → user-facing "Country (City)" label, localised. The label is
/// resolved from the region code.
///
/// Unknown regions fall back to the API-provided <c>location_label</c>, or to the
/// server name when that is empty.
/// </summary>
public static class RegionLabels
{
    /// <summary>
    /// Outer keys are region codes matched with the default case-sensitive comparer, so "EU-WEST-1"
    /// finds nothing; inner keys are two-letter language codes. Some entries carry no city, such as
    /// "Ireland" or "Spain", and this changes how WithIndex numbers them. The map is filled once in
    /// the static initializer and only read afterwards.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Labels = new()
    {
        ["eu-north-1"] = new() { ["en"] = "Sweden (Stockholm)", ["tr"] = "İsveç (Stockholm)", ["zh"] = "瑞典（斯德哥尔摩）", ["ru"] = "Швеция (Стокгольм)", ["ar"] = "السويد (ستوكهولم)", ["id"] = "Swedia (Stockholm)", ["vi"] = "Thụy Điển (Stockholm)", ["hi"] = "स्वीडन (स्टॉकहोम)", ["ms"] = "Sweden (Stockholm)" },
        ["eu-west-1"] = new() { ["en"] = "Ireland", ["tr"] = "İrlanda", ["zh"] = "爱尔兰", ["ru"] = "Ирландия", ["ar"] = "أيرلندا", ["id"] = "Irlandia", ["vi"] = "Ireland", ["hi"] = "आयरलैंड", ["ms"] = "Ireland" },
        ["eu-west-2"] = new() { ["en"] = "United Kingdom (London)", ["tr"] = "İngiltere (Londra)", ["zh"] = "英国（伦敦）", ["ru"] = "Великобритания (Лондон)", ["ar"] = "المملكة المتحدة (لندن)", ["id"] = "Inggris (London)", ["vi"] = "Vương quốc Anh (London)", ["hi"] = "ब्रिटेन (लंदन)", ["ms"] = "UK (London)" },
        ["eu-west-3"] = new() { ["en"] = "France (Paris)", ["tr"] = "Fransa (Paris)", ["zh"] = "法国（巴黎）", ["ru"] = "Франция (Париж)", ["ar"] = "فرنسا (باريس)", ["id"] = "Prancis (Paris)", ["vi"] = "Pháp (Paris)", ["hi"] = "फ्रांस (पेरिस)", ["ms"] = "Perancis (Paris)" },
        ["eu-central-1"] = new() { ["en"] = "Germany (Frankfurt)", ["tr"] = "Almanya (Frankfurt)", ["zh"] = "德国（法兰克福）", ["ru"] = "Германия (Франкфурт)", ["ar"] = "ألمانيا (فرانكفورت)", ["id"] = "Jerman (Frankfurt)", ["vi"] = "Đức (Frankfurt)", ["hi"] = "जर्मनी (फ्रैंकफर्ट)", ["ms"] = "Jerman (Frankfurt)" },
        ["eu-central-2"] = new() { ["en"] = "Switzerland (Zurich)", ["tr"] = "İsviçre (Zürih)", ["zh"] = "瑞士（苏黎世）", ["ru"] = "Швейцария (Цюрих)", ["ar"] = "سويسرا (زيورخ)", ["id"] = "Swiss (Zurich)", ["vi"] = "Thụy Sĩ (Zurich)", ["hi"] = "स्विट्ज़रलैंड (ज़्यूरिख)", ["ms"] = "Switzerland (Zurich)" },
        ["eu-south-1"] = new() { ["en"] = "Italy (Milan)", ["tr"] = "İtalya (Milano)", ["zh"] = "意大利（米兰）", ["ru"] = "Италия (Милан)", ["ar"] = "إيطاليا (ميلانو)", ["id"] = "Italia (Milan)", ["vi"] = "Ý (Milan)", ["hi"] = "इटली (मिलान)", ["ms"] = "Itali (Milan)" },
        ["eu-south-2"] = new() { ["en"] = "Spain", ["tr"] = "İspanya", ["zh"] = "西班牙", ["ru"] = "Испания", ["ar"] = "إسبانيا", ["id"] = "Spanyol", ["vi"] = "Tây Ban Nha", ["hi"] = "स्पेन", ["ms"] = "Sepanyol" },
        ["us-east-1"] = new() { ["en"] = "USA (Virginia)", ["tr"] = "ABD (Virginia)", ["zh"] = "美国（弗吉尼亚）", ["ru"] = "США (Вирджиния)", ["ar"] = "أمريكا (فرجينيا)", ["id"] = "AS (Virginia)", ["vi"] = "Mỹ (Virginia)", ["hi"] = "अमेरिका (वर्जीनिया)", ["ms"] = "AS (Virginia)" },
        ["us-east-2"] = new() { ["en"] = "USA (Ohio)", ["tr"] = "ABD (Ohio)", ["zh"] = "美国（俄亥俄）", ["ru"] = "США (Огайо)", ["ar"] = "أمريكا (أوهايو)", ["id"] = "AS (Ohio)", ["vi"] = "Mỹ (Ohio)", ["hi"] = "अमेरिका (ओहायो)", ["ms"] = "AS (Ohio)" },
        ["us-west-1"] = new() { ["en"] = "USA (N. California)", ["tr"] = "ABD (Kuzey Kaliforniya)", ["zh"] = "美国（北加州）", ["ru"] = "США (Северная Калифорния)", ["ar"] = "أمريكا (كاليفورنيا الشمالية)", ["id"] = "AS (California Utara)", ["vi"] = "Mỹ (Bắc California)", ["hi"] = "अमेरिका (उत्तरी कैलिफोर्निया)", ["ms"] = "AS (California Utara)" },
        ["us-west-2"] = new() { ["en"] = "USA (Oregon)", ["tr"] = "ABD (Oregon)", ["zh"] = "美国（俄勒冈）", ["ru"] = "США (Орегон)", ["ar"] = "أمريكا (أوريغون)", ["id"] = "AS (Oregon)", ["vi"] = "Mỹ (Oregon)", ["hi"] = "अमेरिका (ओरेगन)", ["ms"] = "AS (Oregon)" },
        ["ap-northeast-1"] = new() { ["en"] = "Japan (Tokyo)", ["tr"] = "Japonya (Tokyo)", ["zh"] = "日本（东京）", ["ru"] = "Япония (Токио)", ["ar"] = "اليابان (طوكيو)", ["id"] = "Jepang (Tokyo)", ["vi"] = "Nhật Bản (Tokyo)", ["hi"] = "जापान (टोक्यो)", ["ms"] = "Jepun (Tokyo)" },
        ["ap-northeast-2"] = new() { ["en"] = "South Korea (Seoul)", ["tr"] = "Güney Kore (Seul)", ["zh"] = "韩国（首尔）", ["ru"] = "Южная Корея (Сеул)", ["ar"] = "كوريا الجنوبية (سيول)", ["id"] = "Korea Selatan (Seoul)", ["vi"] = "Hàn Quốc (Seoul)", ["hi"] = "दक्षिण कोरिया (सियोल)", ["ms"] = "Korea Selatan (Seoul)" },
        ["ap-northeast-3"] = new() { ["en"] = "Japan (Osaka)", ["tr"] = "Japonya (Osaka)", ["zh"] = "日本（大阪）", ["ru"] = "Япония (Осака)", ["ar"] = "اليابان (أوساكا)", ["id"] = "Jepang (Osaka)", ["vi"] = "Nhật Bản (Osaka)", ["hi"] = "जापान (ओसाका)", ["ms"] = "Jepun (Osaka)" },
        ["ap-southeast-1"] = new() { ["en"] = "Singapore", ["tr"] = "Singapur", ["zh"] = "新加坡", ["ru"] = "Сингапур", ["ar"] = "سنغافورة", ["id"] = "Singapura", ["vi"] = "Singapore", ["hi"] = "सिंगापुर", ["ms"] = "Singapura" },
        ["ap-southeast-2"] = new() { ["en"] = "Australia (Sydney)", ["tr"] = "Avustralya (Sydney)", ["zh"] = "澳大利亚（悉尼）", ["ru"] = "Австралия (Сидней)", ["ar"] = "أستراليا (سيدني)", ["id"] = "Australia (Sydney)", ["vi"] = "Úc (Sydney)", ["hi"] = "ऑस्ट्रेलिया (सिडनी)", ["ms"] = "Australia (Sydney)" },
        ["ap-southeast-3"] = new() { ["en"] = "Indonesia (Jakarta)", ["tr"] = "Endonezya (Jakarta)", ["zh"] = "印度尼西亚（雅加达）", ["ru"] = "Индонезия (Джакарта)", ["ar"] = "إندونيسيا (جاكرتا)", ["id"] = "Indonesia (Jakarta)", ["vi"] = "Indonesia (Jakarta)", ["hi"] = "इंडोनेशिया (जकार्ता)", ["ms"] = "Indonesia (Jakarta)" },
        ["ap-southeast-6"] = new() { ["en"] = "New Zealand (Auckland)", ["tr"] = "Yeni Zelanda (Auckland)", ["zh"] = "新西兰（奥克兰）", ["ru"] = "Новая Зеландия (Окленд)", ["ar"] = "نيوزيلندا (أوكلاند)", ["id"] = "Selandia Baru (Auckland)", ["vi"] = "New Zealand (Auckland)", ["hi"] = "न्यूज़ीलैंड (ऑकलैंड)", ["ms"] = "New Zealand (Auckland)" },
        ["ap-south-1"] = new() { ["en"] = "India (Mumbai)", ["tr"] = "Hindistan (Mumbai)", ["zh"] = "印度（孟买）", ["ru"] = "Индия (Мумбаи)", ["ar"] = "الهند (مومباي)", ["id"] = "India (Mumbai)", ["vi"] = "Ấn Độ (Mumbai)", ["hi"] = "भारत (मुंबई)", ["ms"] = "India (Mumbai)" },
        ["ap-south-2"] = new() { ["en"] = "India (Hyderabad)", ["tr"] = "Hindistan (Hyderabad)", ["zh"] = "印度（海得拉巴）", ["ru"] = "Индия (Хайдарабад)", ["ar"] = "الهند (حيدر أباد)", ["id"] = "India (Hyderabad)", ["vi"] = "Ấn Độ (Hyderabad)", ["hi"] = "भारत (हैदराबाद)", ["ms"] = "India (Hyderabad)" },
        ["ap-east-1"] = new() { ["en"] = "Hong Kong", ["tr"] = "Hong Kong", ["zh"] = "中国香港", ["ru"] = "Гонконг", ["ar"] = "هونغ كونغ", ["id"] = "Hong Kong", ["vi"] = "Hồng Kông", ["hi"] = "हांग कांग", ["ms"] = "Hong Kong" },
        ["sa-east-1"] = new() { ["en"] = "Brazil (São Paulo)", ["tr"] = "Brezilya (São Paulo)", ["zh"] = "巴西（圣保罗）", ["ru"] = "Бразилия (Сан-Паулу)", ["ar"] = "البرازيل (ساو باولو)", ["id"] = "Brasil (São Paulo)", ["vi"] = "Brazil (São Paulo)", ["hi"] = "ब्राज़ील (साओ पाउलो)", ["ms"] = "Brazil (São Paulo)" },
        ["ca-central-1"] = new() { ["en"] = "Canada (Montreal)", ["tr"] = "Kanada (Montreal)", ["zh"] = "加拿大（蒙特利尔）", ["ru"] = "Канада (Монреаль)", ["ar"] = "كندا (مونتريال)", ["id"] = "Kanada (Montreal)", ["vi"] = "Canada (Montreal)", ["hi"] = "कनाडा (मॉन्ट्रियल)", ["ms"] = "Kanada (Montreal)" },
        ["ca-west-1"] = new() { ["en"] = "Canada (Calgary)", ["tr"] = "Kanada (Calgary)", ["zh"] = "加拿大（卡尔加里）", ["ru"] = "Канада (Калгари)", ["ar"] = "كندا (كالجاري)", ["id"] = "Kanada (Calgary)", ["vi"] = "Canada (Calgary)", ["hi"] = "कनाडा (कैलगरी)", ["ms"] = "Kanada (Calgary)" },
        ["af-south-1"] = new() { ["en"] = "South Africa (Cape Town)", ["tr"] = "Güney Afrika (Cape Town)", ["zh"] = "南非（开普敦）", ["ru"] = "ЮАР (Кейптаун)", ["ar"] = "جنوب أفريقيا (كيب تاون)", ["id"] = "Afrika Selatan (Cape Town)", ["vi"] = "Nam Phi (Cape Town)", ["hi"] = "दक्षिण अफ्रीका (केप टाउन)", ["ms"] = "Afrika Selatan (Cape Town)" },
        ["me-south-1"] = new() { ["en"] = "Bahrain", ["tr"] = "Bahreyn", ["zh"] = "巴林", ["ru"] = "Бахрейн", ["ar"] = "البحرين", ["id"] = "Bahrain", ["vi"] = "Bahrain", ["hi"] = "बहरीन", ["ms"] = "Bahrain" },
        ["me-central-1"] = new() { ["en"] = "UAE (Umm Al Quwain)", ["tr"] = "BAE (Umm Al Quwain)", ["zh"] = "阿联酋", ["ru"] = "ОАЭ (Умм-эль-Кайвайн)", ["ar"] = "الإمارات (أم القيوين)", ["id"] = "UEA (Umm Al Quwain)", ["vi"] = "UAE (Umm Al Quwain)", ["hi"] = "यूएई (उम्म अल कुवैन)", ["ms"] = "UAE (Umm Al Quwain)" },
        ["il-central-1"] = new() { ["en"] = "Israel (Tel Aviv)", ["tr"] = "İsrail (Tel Aviv)", ["zh"] = "以色列（特拉维夫）", ["ru"] = "Израиль (Тель-Авив)", ["ar"] = "إسرائيل (تل أبيب)", ["id"] = "Israel (Tel Aviv)", ["vi"] = "Israel (Tel Aviv)", ["hi"] = "इज़राइल (तेल अवीव)", ["ms"] = "Israel (Tel Aviv)" },
    };

    /// <summary>Localised label for a server in its current language.</summary>
    public static string For(ServerLocation server, CultureInfo? culture = null)
    {
        // The fallback serves both an unknown region and a row lacking both the language and "en".
        // An empty LocationLabel counts as missing, so both "" and null give ServerName.
        var fallback = string.IsNullOrEmpty(server.LocationLabel) ? server.ServerName : server.LocationLabel;
        // A null region is looked up as the empty string, which is not a key, so it takes the
        // fallback. This early return skips WithIndex, so fallback labels never get a number.
        if (!Labels.TryGetValue(server.Region ?? "", out var table))
            return fallback;
        // Only the language part of the culture matters: tr-TR and tr-CY both give "tr". The
        // invariant culture yields "iv", which no row has, so it lands on "en".
        var lang = (culture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName;
        // For example, a server in eu-central-1 under a German UI culture: "de" is not in the row,
        // so the label is "Germany (Frankfurt)".
        var label = table.TryGetValue(lang, out var value) ? value : table.TryGetValue("en", out var en) ? en : fallback;
        // Unlike the fallback path, a mapped label is numbered: index 2 on eu-west-3 in English
        // gives "France (Paris 2)".
        return WithIndex(label, server.LabelIndex);
    }

    /// <summary>
    /// Numbers duplicate city names: "…(Frankfurt)" ×3 + "…(Istanbul)" ×2 becomes
    /// "…(Frankfurt) 2", "…(Frankfurt) 3" and "…(Istanbul) 2". An index of 1 or
    /// less stays unnumbered.
    /// </summary>
    public static string WithIndex(string label, int index)
    {
        // Index 0, 1 and negative values leave the label as it is, so a server with index 1 shows
        // the plain label.
        if (index <= 1) return label;
        // Both the ASCII parenthesis and the full-width one used by the Chinese rows are checked,
        // so the number lands inside the brackets. With index 3, "Germany (Frankfurt)" gives
        // "Germany (Frankfurt 3)" and "德国（法兰克福）" gives "德国（法兰克福 3）".
        foreach (var close in new[] { ")", "）" })
            if (label.EndsWith(close, StringComparison.Ordinal))
                return $"{label[..^close.Length]} {index}{close}";
        // Labels that do not end in a closing bracket get the number appended, so "Ireland" with
        // index 2 becomes "Ireland 2". A bracket elsewhere in the label is not looked at.
        return $"{label} {index}";
    }
}
