using System.Text.Json;

namespace VelreVan.Calllog;

/// <summary>
/// The business-type word set for every app screen: one slot set per vertical,
/// translated in five languages. The neutral word set lives in PhoneTexts; these sets
/// apply ONLY the business type's terms.
/// </summary>
public static class VerticalTerms {

    // The shared per-business-type word set: what a guest, a reservation and a provider are
    // called in this vertical.

    private sealed record Slots(
        string Guest,
        string Visit,
        string Provider,
        string Place,
        string Item);

    /// <summary>
    /// One and Many are the singular and plural of a single word in one language; a language whose
    /// two forms match repeats the same word.
    /// </summary>
    private sealed record W(string One, string Many);

    // Restaurant, cafe and bar share the guest / reservation / staff member terms.
    private static readonly Slots Food = new("guest", "reservation", "staffMember", "table", "dish");

    /// <summary>
    /// Keys are the raw business type strings compared ordinally, so "Clinic" or "clinic " finds no
    /// profile and falls back to the neutral word. The "clinic" key is reached only through
    /// TermsKey, never as a business type of its own here.
    /// </summary>
    private static readonly Dictionary<string, Slots> Profiles = new(StringComparer.Ordinal) {
        ["restaurant"] = Food,
        ["cafe"] = Food,
        ["bar"] = Food,
        ["fastfood"] = Food,
        ["canteen"] = Food,
        ["retail"] = new Slots("customer", "booking", "staffMember", "counter", "product"),
        ["hotel"] = new Slots("guest", "reservation", "staffMember", "room", "service"),
        ["beauty"] = new Slots("client", "booking", "master", "chair", "service"),
        ["pickup_point"] = new Slots("recipient", "booking", "staffMember", "cell", "parcel"),
        ["chat"] = new Slots("client", "booking", "specialist", "counter", "service"),
        ["ecommerce"] = new Slots("customer", "booking", "staffMember", "warehouse", "product"),
        ["booking_services"] = new Slots("client", "booking", "specialist", "office", "service"),
        ["professional_services"] = new Slots("client", "booking", "specialist", "office", "service"),
        ["blog"] = new Slots("reader", "booking", "specialist", "site", "article"),
        ["corporate_site"] = new Slots("visitor", "booking", "specialist", "office", "service"),
        ["widgets"] = new Slots("visitor", "booking", "specialist", "site", "service"),
        ["education"] = new Slots("student", "lesson", "teacher", "classroom", "course"),
        ["clinic"] = new Slots("patient", "appointment", "doctor", "cabinet", "service"),
    };

    // The five languages with per-business-type words; each word has a singular and a plural form.
    private static readonly string[] TermLangs = ["en", "ru", "ka", "tr", "el"];

    /// <summary>
    /// Builds one word's table for exactly the five languages of TermLangs; a language added there
    /// also needs an argument here, or Word finds no entry and falls back to the neutral word.
    /// </summary>
    private static Dictionary<string, W> L(W en, W ru, W ka, W tr, W el) => new(StringComparer.Ordinal) {
        ["en"] = en, ["ru"] = ru, ["ka"] = ka, ["tr"] = tr, ["el"] = el,
    };

    // One per-language table per distinct word across the profiles.

    private static readonly Dictionary<string, Dictionary<string, W>> Words = new(StringComparer.Ordinal) {
        ["guest"] = L(new W("guest", "guests"), new W("гость", "гости"), new W("სტუმარი", "სტუმრები"), new W("misafir", "misafirler"), new W("επισκέπτης", "επισκέπτες")),
        ["customer"] = L(new W("customer", "customers"), new W("покупатель", "покупатели"), new W("მყიდველი", "მყიდველები"), new W("müşteri", "müşteriler"), new W("πελάτης", "πελάτες")),
        ["client"] = L(new W("client", "clients"), new W("клиент", "клиенты"), new W("კლიენტი", "კლიენტები"), new W("müşteri", "müşteriler"), new W("πελάτης", "πελάτες")),
        ["recipient"] = L(new W("recipient", "recipients"), new W("получатель", "получатели"), new W("მიმღები", "მიმღებები"), new W("alıcı", "alıcılar"), new W("παραλήπτης", "παραλήπτες")),
        ["reader"] = L(new W("reader", "readers"), new W("читатель", "читатели"), new W("მკითხველი", "მკითხველები"), new W("okuyucu", "okuyucular"), new W("αναγνώστης", "αναγνώστες")),
        ["visitor"] = L(new W("visitor", "visitors"), new W("посетитель", "посетители"), new W("ვიზიტორი", "ვიზიტორები"), new W("ziyaretçi", "ziyaretçiler"), new W("επισκέπτης", "επισκέπτες")),
        ["patient"] = L(new W("patient", "patients"), new W("пациент", "пациенты"), new W("პაციენტი", "პაციენტები"), new W("hasta", "hastalar"), new W("ασθενής", "ασθενείς")),
        ["reservation"] = L(new W("reservation", "reservations"), new W("бронь", "брони"), new W("ჯავშანი", "ჯავშნები"), new W("rezervasyon", "rezervasyonlar"), new W("κράτηση", "κρατήσεις")),
        ["booking"] = L(new W("booking", "bookings"), new W("запись", "записи"), new W("ჩაწერა", "ჩაწერები"), new W("randevu", "randevular"), new W("ραντεβού", "ραντεβού")),
        ["appointment"] = L(new W("appointment", "appointments"), new W("приём", "приёмы"), new W("ვიზიტი", "ვიზიტები"), new W("muayene", "muayeneler"), new W("ραντεβού", "ραντεβού")),
        ["staffMember"] = L(new W("staff member", "staff"), new W("сотрудник", "сотрудники"), new W("თანამშრომელი", "თანამშრომლები"), new W("personel", "personel"), new W("υπάλληλος", "υπάλληλοι")),
        ["master"] = L(new W("specialist", "specialists"), new W("мастер", "мастера"), new W("სპეციალისტი", "სპეციალისტები"), new W("uzman", "uzmanlar"), new W("ειδικός", "ειδικοί")),
        ["specialist"] = L(new W("specialist", "specialists"), new W("специалист", "специалисты"), new W("სპეციალისტი", "სპეციალისტები"), new W("uzman", "uzmanlar"), new W("ειδικός", "ειδικοί")),
        ["doctor"] = L(new W("doctor", "doctors"), new W("врач", "врачи"), new W("ექიმი", "ექიმები"), new W("doktor", "doktorlar"), new W("γιατρός", "γιατροί")),
        ["table"] = L(new W("table", "tables"), new W("стол", "столы"), new W("მაგიდა", "მაგიდები"), new W("masa", "masalar"), new W("τραπέζι", "τραπέζια")),
        ["counter"] = L(new W("counter", "counters"), new W("касса", "кассы"), new W("სალარო", "სალაროები"), new W("kasa", "kasalar"), new W("ταμείο", "ταμεία")),
        ["room"] = L(new W("room", "rooms"), new W("номер", "номера"), new W("ოთახი", "ოთახები"), new W("oda", "odalar"), new W("δωμάτιο", "δωμάτια")),
        ["chair"] = L(new W("chair", "chairs"), new W("кресло", "кресла"), new W("სავარძელი", "სავარძლები"), new W("koltuk", "koltuklar"), new W("πολυθρόνα", "πολυθρόνες")),
        ["cell"] = L(new W("cell", "cells"), new W("ячейка", "ячейки"), new W("უჯრედი", "უჯრედები"), new W("göz", "gözler"), new W("θυρίδα", "θυρίδες")),
        ["warehouse"] = L(new W("warehouse", "warehouses"), new W("склад", "склады"), new W("საწყობი", "საწყობები"), new W("depo", "depolar"), new W("αποθήκη", "αποθήκες")),
        ["office"] = L(new W("office", "offices"), new W("офис", "офисы"), new W("ოფისი", "ოფისები"), new W("ofis", "ofisler"), new W("γραφείο", "γραφεία")),
        ["site"] = L(new W("site", "sites"), new W("сайт", "сайты"), new W("საიტი", "საიტები"), new W("site", "siteler"), new W("ιστότοπος", "ιστότοποι")),
        ["cabinet"] = L(new W("room", "rooms"), new W("кабинет", "кабинеты"), new W("კაბინეტი", "კაბინეტები"), new W("oda", "odalar"), new W("ιατρείο", "ιατρεία")),
        ["dish"] = L(new W("dish", "dishes"), new W("блюдо", "блюда"), new W("კერძი", "კერძები"), new W("yemek", "yemekler"), new W("πιάτο", "πιάτα")),
        ["product"] = L(new W("product", "products"), new W("товар", "товары"), new W("პროდუქტი", "პროდუქტები"), new W("ürün", "ürünler"), new W("προϊόν", "προϊόντα")),
        ["service"] = L(new W("service", "services"), new W("услуга", "услуги"), new W("სერვისი", "სერვისები"), new W("hizmet", "hizmetler"), new W("υπηρεσία", "υπηρεσίες")),
        ["parcel"] = L(new W("parcel", "parcels"), new W("посылка", "посылки"), new W("ამანათი", "ამანათები"), new W("kargo", "kargolar"), new W("δέμα", "δέματα")),
        ["article"] = L(new W("article", "articles"), new W("статья", "статьи"), new W("სტატია", "სტატიები"), new W("makale", "makaleler"), new W("άρθρο", "άρθρα")),
        ["student"] = L(new W("student", "students"), new W("ученик", "ученики"), new W("მოსწავლე", "მოსწავლეები"), new W("öğrenci", "öğrenciler"), new W("μαθητής", "μαθητές")),
        ["lesson"] = L(new W("lesson", "lessons"), new W("урок", "уроки"), new W("გაკვეთილი", "გაკვეთილები"), new W("ders", "dersler"), new W("μάθημα", "μαθήματα")),
        ["teacher"] = L(new W("teacher", "teachers"), new W("преподаватель", "преподаватели"), new W("მასწავლებელი", "მასწავლებლები"), new W("öğretmen", "öğretmenler"), new W("καθηγητής", "καθηγητές")),
        ["classroom"] = L(new W("classroom", "classrooms"), new W("аудитория", "аудитории"), new W("აუდიტორია", "აუდიტორიები"), new W("derslik", "derslikler"), new W("αίθουσα", "αίθουσες")),
        ["course"] = L(new W("course", "courses"), new W("курс", "курсы"), new W("კურსი", "კურსები"), new W("kurs", "kurslar"), new W("πρόγραμμα", "προγράμματα")),
    };

    /// <summary>
    /// The terms key of a profile's settings (business type and terms preset); null when
    /// the JSON is empty, malformed or carries no settings object.
    /// </summary>
    public static string? KeyOfProfile(string json) {
        // Blank or whitespace input returns null before parsing, so it never costs a
        // JsonException.
        if (string.IsNullOrWhiteSpace(json)) {
            return null;
        }
        // Only JsonException is caught; it covers malformed text, so a corrupt cached profile
        // yields null instead of a crash.
        try {
            using var doc = JsonDocument.Parse(json);
            // A root that is an array or scalar, or a settings value that is not an object, counts
            // as "no settings" rather than an error.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("settings", out var s)
                || s.ValueKind != JsonValueKind.Object) {
                return null;
            }
            // Empty strings and non-string values of either field both arrive as null, so TermsKey
            // sees one shape for "absent".
            return TermsKey(NonEmptyString(s, "businessType"), NonEmptyString(s, "termsPreset"));
        } catch (JsonException) {
            return null;
        }
    }

    /// <summary>
    /// Returns the property only when it is a JSON string of at least one character; a number,
    /// null, or "" all give null. Whitespace-only strings pass here and are rejected later by
    /// TermsKey for the business type.
    /// </summary>
    internal static string? NonEmptyString(JsonElement o, string k) =>
        o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
        && v.GetString() is { Length: > 0 } s ? s : null;

    /// <summary>
    /// The terms key for a business type and terms preset: the clinic preset under booking
    /// services maps to the clinic key; otherwise the business type, or null when it is blank.
    /// </summary>
    public static string? TermsKey(string? businessType, string? termsPreset) {
        // The override needs both values to match exactly: the clinic preset under any other
        // business type is ignored, and the clinic key is returned even though the preset alone
        // would not name a profile.
        if (termsPreset == Clinic && businessType == "booking_services") {
            return Clinic;
        }
        // Any non-blank business type is returned as is, even one with no profile; Word then falls
        // back to the neutral term for it.
        return string.IsNullOrWhiteSpace(businessType) ? null : businessType;
    }

    /// <summary>The shared key of the clinic preset under booking services.</summary>
    public const string Clinic = "clinic";

    // Other languages have no per-business-type words. Missing keys and unknown types
    // fall back to the neutral word.

    private static string? Word(string? key, PhoneTexts t, Func<Slots, string> slot, string neutralKey, bool many) {
        // A word is used only when all four lookups succeed: a supported language, a non-null key,
        // a known profile, and a table holding that language. Any miss gives the neutral
        // PhoneTexts entry, which ignores the plural flag.
        if (Array.IndexOf(TermLangs, t.Language) >= 0
            && key is not null && Profiles.TryGetValue(key, out var s)
            && Words.TryGetValue(slot(s), out var words) && words.TryGetValue(t.Language, out var vw)) {
            // For example, key "clinic", language "ru" and the Provider slot give "doctor" as the
            // slot word, then "врач", or "врачи" when many is set.
            return many ? vw.Many : vw.One;
        }
        // The fallback keys are the PhoneTexts names passed by each public method below.
        return t.Get(neutralKey);
    }

    /// <summary>The word for a guest under the given business type.</summary>
    public static string Guest(string? businessType, PhoneTexts t) => Word(businessType, t, s => s.Guest, "AppTermGuest", false);

    /// <summary>The word for visits, in the plural and capitalized.</summary>
    public static string Visits(string? businessType, PhoneTexts t) => t.Capital(Word(businessType, t, s => s.Visit, "AppTermVisits", true))!;

    /// <summary>The word for a provider (a doctor, a master, a teacher).</summary>
    public static string Provider(string? businessType, PhoneTexts t) => Word(businessType, t, s => s.Provider, "AppTermProvider", false);

    /// <summary>The word for a place (a table, a cabinet, a classroom).</summary>
    public static string Place(string? businessType, PhoneTexts t) => Word(businessType, t, s => s.Place, "AppTermPlace", false);

    /// <summary>The word for an item (a dish, a product, a service).</summary>
    public static string Item(string? businessType, PhoneTexts t) => Word(businessType, t, s => s.Item, "AppTermItem", false);
}
