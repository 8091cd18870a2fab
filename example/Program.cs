// The host's part: a login and a session with a few seeded rows, a document with the PDF attached, the
// worker registered for the document's type called as the host's toolbar would, the form's PDF view, and
// what the action filled.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ocrExt;
using Soneta.Business;
using Soneta.Business.Db;
using Soneta.Business.UI;
using Soneta.Core;
using Soneta.Core.DbTuples;
using Soneta.CRM;
using Soneta.EwidencjaVat;
using Soneta.Kasa;
using Soneta.Types;
using Soneta.Workflow.Dms;

// A missing or nonexistent PDF path prints the usage line and exits with code 1, since every later
// step reads args[0] as that file.
if (args.Length == 0 || !File.Exists(args[0]))
{
    Console.WriteLine("dotnet run --project example -- <file.pdf> [--dokument zakup|sprzedaz|krotka|dms] [--baza NAME]"
        + " [--klucz KEY] [--sekret SECRET] [--kontrahent NIP=Name]... [--wsadowy]");
    return 1;
}
// Gives the argument right after the first occurrence of name, or null when the option is absent
// or is the last argument; with a.pdf --baza firma, Option("--baza") is "firma" and
// Option("--klucz") is null.
string Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();

var login = new Login(Option("--baza") ?? "demo");
var session = login.CreateSession();
var kasa = KasaModule.GetInstance(session);
// "Gotówka" has to be seeded because the VAT-register branch below looks it up by name for the
// entry's payment.
foreach (var name in new[] { "Gotówka", "Przelew" })
    kasa.SposobyZaplaty.AddRow(new SposobZaplaty { Nazwa = name });
// Rates are stored as fractions, so 23 becomes Percent(0.23).
foreach (var rate in new[] { 23m, 8m, 5m, 0m })
    CoreModule.GetInstance(session).DefStawekVat.AddRow(new DefinicjaStawkiVat { Stawka = new Percent(rate / 100) });
// Stopping one short of the end keeps args[i + 1] in range. Each value splits at its first '=':
// 5260001246=Firma gives NIP 5260001246 and Kod and Nazwa Firma, while a value without '=' has no
// parts[1] and throws.
for (var i = 1; i < args.Length - 1; i++)
{
    if (args[i] != "--kontrahent") continue;
    var parts = args[i + 1].Split('=', 2);
    CRMModule.GetInstance(session).Kontrahenci.AddRow(new Kontrahent { Kod = parts[1], Nazwa = parts[1], NIP = parts[0] });
}
// The key and secret are written through the login's configuration session, which Login creates
// once and then reuses, so later readers on the same login see these values.
var cfg = new CfgOCRExtender { Session = login.ConfigSession };
if (Option("--klucz") is string key) cfg.apiKey = key;
if (Option("--sekret") is string secret) cfg.apiSecret = secret;

GuidedRow dok;
// krotka gives a bare tuple and dms a DMS document linked both ways with its tuple. Any other
// value gives a VAT-register entry with one cash payment: a sale for sprzedaz, otherwise a
// purchase.
switch (Option("--dokument") ?? "zakup")
{
    case "krotka":
        var single = new DbTuple();
        DbTuplesModule.GetInstance(session).DbTuples.AddRow(single);
        dok = single;
        break;
    case "dms":
        var tuple = new DbTuple();
        var basic = new BasicDocument { DbTuple = tuple };
        tuple.BasicDocument = basic;
        DbTuplesModule.GetInstance(session).DbTuples.AddRow(tuple);
        DmsModule.GetInstance(session).BasicDocuments.AddRow(basic);
        dok = basic;
        break;
    default:
        var entry = Option("--dokument") == "sprzedaz" ? (DokEwidencji)new SprzedazEwidencja() : new ZakupEwidencja();
        EwidencjaVatModule.GetInstance(session).DokEwidencja.AddRow(entry);
        kasa.Platnosci.AddRow(new Platnosc(entry) { SposobZaplaty = kasa.SposobyZaplaty.WgNazwy["Gotówka"] });
        dok = entry;
        break;
}
// The document is the attachment's parent, which is how dok.Attachments finds it later.
var pdf = new Attachment(dok, AttachmentType.File) { Name = Path.GetFileName(args[0]) };
BusinessModule.GetInstance(session).Attachments.AddRow(pdf);
// LoadFromStream copies the bytes, so the file can be closed right after.
using (var file = File.OpenRead(args[0]))
    pdf.LoadFromStream(file);

// Takes the first worker registered in the ocrExt assembly for a type that dok is an instance of;
// First throws when no registration fits.
var worker = typeof(OCRDokExtender).Assembly.GetCustomAttributes<WorkerAttribute>()
    .First(w => w.DataType.IsInstanceOfType(dok)).WorkerType;
// Visibility comes from a static method named IsVisible plus the action's name, called with the
// document as its only argument.
var action = worker.GetMethods().First(m => m.IsDefined(typeof(ActionAttribute)));
var visible = (bool)worker.GetMethod("IsVisible" + action.Name).Invoke(null, new object[] { dok });
Console.WriteLine($"{worker.Name} \"{action.GetCustomAttribute<ActionAttribute>().Path}\" widoczna: {visible}");
if (visible)
{
    var instance = Activator.CreateInstance(worker);
    // The document goes into the first [Context] property whose type accepts it.
    worker.GetProperties().First(p => p.IsDefined(typeof(ContextAttribute)) && p.PropertyType.IsInstanceOfType(dok))
        .SetValue(instance, dok);
    if (args.Contains("--wsadowy"))
        worker.GetProperty("Wsadowy")?.SetValue(instance, true);
    var result = action.Invoke(instance, null);
    // The action's question is answered on the console. Only t, in any case, picks YesHandler;
    // anything else, including end of input, picks NoHandler. The handler's return value becomes
    // the result.
    if (result is MessageBoxInformation box)
    {
        Console.Write(box.Text + " (t/n) ");
        var yes = Console.ReadLine()?.Trim().ToLower() == "t";
        result = (yes ? box.YesHandler : box.NoHandler)();
    }
    Console.WriteLine($"Wynik: {result ?? "(brak)"}");
}

// A new extender bound to the same document reports what the form shows: whether it is visible,
// the viewer type and the attachment it would show.
var form = new OCRDokExtender { Dokument = dok };
Console.WriteLine($"Podgląd OCR: {form.IsVisible}, {((UserControlElement)form.GetSource()).TypeName}, "
    + $"{form.AttachmentData?.Name} ({form.AttachmentData?.Length} B)");

static string Show(object value) => value switch
{
    Kontrahent k => k.Nazwa,
    SposobZaplaty s => s.Nazwa,
    _ => value?.ToString()
};
switch (dok)
{
    case DokEwidencji d:
        Console.WriteLine($"Kontrahent: {d.Podmiot?.Kod} {Show(d.Podmiot)}, numer: {d.NumerDokumentu}, "
            + $"data dokumentu: {d.DataDokumentu}, data operacji: {d.DataOperacji}");
        // The VAT lines are found by scanning the module's whole table for this document.
        foreach (var e in EwidencjaVatModule.GetInstance(session).EleEwidencjiVATT.Where(e => e.Dokument == d))
            Console.WriteLine($"  {e.GetType().Name}: {e.DefinicjaStawki?.Stawka} netto {e.Netto} VAT {e.VAT}");
        foreach (var p in d.Platnosci)
            Console.WriteLine($"  Płatność: {Show(p.SposobZaplaty)}, termin {p.Termin}");
        break;
    case GuidedRow row:
        // Only a DbTuple or a BasicDocument can reach this case, and a BasicDocument is shown
        // through its tuple.
        var t = row as DbTuple ?? ((BasicDocument)row).DbTuple;
        foreach (var field in t.Fields.Concat(t.Features))
            Console.WriteLine($"  {field.Key}: {Show(field.Value)}");
        Console.WriteLine($"Termin: {t.Termin}, dokument: {t.BasicDocument?.ForeignSign} {t.BasicDocument?.DateOfDispatch}");
        break;
}
foreach (var att in dok.Attachments)
    Console.WriteLine($"Załącznik: {att.Name}");
return 0;
