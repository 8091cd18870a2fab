/*
 * Sets up an in-memory host for the OCR tests. It opens a login and session, seeds the tables the
 * workers look things up in, and stores API credentials in the config session. It then gives
 * helpers that build contractors, register entries, tuples and attachments. Each test PDF is drawn
 * from plain text lines, so a test controls exactly what the OCR step reads.
 */
using System;
using ocrExt;
using Soneta.Business;
using Soneta.Business.Db;
using Soneta.Core;
using Soneta.Core.DbTuples;
using Soneta.CRM;
using Soneta.EwidencjaVat;
using Soneta.Kasa;
using Soneta.Types;
using Soneta.Workflow.Dms;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

// The code writes fixed file names in the temp folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ocrExt.Tests
{
    /// <summary>A login and a session set up as the host would: payment methods, VAT rates, credentials.</summary>
    public class Host
    {
        /// <summary>
        /// Shared invoice text as label and value lines. The VAT lines give net, VAT and gross with
        /// comma decimals, so the net total is 100+50=150 and the gross total is 123+54=177, as the
        /// tests expect.
        /// </summary>
        public static readonly string[] Invoice =
        {
            "Sprzedawca: Firma Test", "NIP: 1234567890", "Ulica: Polna", "Nr domu: 1", "Nr lokalu: 2",
            "Kod pocztowy: 30-001", "Poczta: Krakow", "Miejscowosc: Krakow", "Numer: FV/1/2026",
            "Data wystawienia: 2026-12-01", "Data sprzedazy: 2026-11-30", "Termin platnosci: 2026-12-15",
            "Forma platnosci: Przelew", "VAT 23%: 100,00 23,00 123,00", "VAT 8%: 50,00 4,00 54,00"
        };

        /// <summary>
        /// The database name is passed through to the login. The tests use names such as "Bania
        /// Kraków" to make the worker choose its other layout.
        /// </summary>
        public Host(string database = "test")
        {
            Login = new Login(database);
            Session = Login.CreateSession();
            // "Gotówka" is the method that Entry looks up by name. "Przelew" is the one the
            // invoice's "Forma platnosci" line should resolve to.
            foreach (var name in new[] { "Gotówka", "Przelew" })
                Kasa.SposobyZaplaty.AddRow(new SposobZaplaty { Nazwa = name });
            // The rates are stored as fractions, so 23m/100 gives a Percent of 0.23. These match
            // the invoice's two VAT lines.
            foreach (var rate in new[] { 23m, 8m })
                CoreModule.GetInstance(Session).DefStawekVat.AddRow(new DefinicjaStawkiVat { Stawka = new Percent(rate / 100) });
            // Each host gets a fresh random key with a fixed secret.
            Credentials(Guid.NewGuid().ToString(), "sekret");
        }

        public Login Login { get; }
        public Session Session { get; }
        public KasaModule Kasa => KasaModule.GetInstance(Session);

        public void Credentials(string key, string secret)
        {
            // The credentials go into Login.ConfigSession, not into the test Session.
            var cfg = new CfgOCRExtender { Session = Login.ConfigSession };
            cfg.apiKey = key;
            cfg.apiSecret = secret;
        }

        /// <summary>
        /// NIP and EuVAT default to empty strings. The tests pass the invoice's NIP so the worker
        /// can match the seller by it.
        /// </summary>
        public Kontrahent Kontrahent(string nazwa, string nip = "", string euVat = "", bool blokada = false)
        {
            var knt = new Kontrahent { Nazwa = nazwa, NIP = nip, EuVAT = euVat, Blokada = blokada };
            CRMModule.GetInstance(Session).Kontrahenci.AddRow(knt);
            return knt;
        }

        /// <summary>A register entry with one cash payment and the invoice's lines as its PDF.</summary>
        public T Entry<T>(T dok, params string[] lines) where T : DokEwidencji
        {
            // The entry is added to its table first, so the payment and the attachment below are
            // built against a row already in the session.
            EwidencjaVatModule.GetInstance(Session).DokEwidencja.AddRow(dok);
            // Exactly one cash payment is attached. The tests then check whether OCR or the
            // entry's features change its method and due date.
            Kasa.Platnosci.AddRow(new Platnosc(dok) { SposobZaplaty = Kasa.SposobyZaplaty.WgNazwy["Gotówka"] });
            Attach(dok, "faktura.pdf", Pdf(lines));
            return dok;
        }

        public DbTuple Tuple(bool withBasicDocument = false)
        {
            var tuple = new DbTuple();
            DbTuplesModule.GetInstance(Session).DbTuples.AddRow(tuple);
            if (withBasicDocument)
            {
                // The link is set in both directions: the tuple points to the document and the
                // document points back to its tuple.
                tuple.BasicDocument = new BasicDocument { DbTuple = tuple };
                DmsModule.GetInstance(Session).BasicDocuments.AddRow(tuple.BasicDocument);
            }
            return tuple;
        }

        public void Attach(Row row, string name, byte[] data)
        {
            var att = new Attachment(row, AttachmentType.File) { Name = name };
            BusinessModule.GetInstance(Session).Attachments.AddRow(att);
            // The name is set before the row is added, and the bytes are loaded only after the
            // attachment is in the table.
            att.LoadFromStream(new System.IO.MemoryStream(data));
        }

        /// <summary>
        /// Every page repeats all the lines in Helvetica at size 10 and x=50. The y position drops
        /// by 15 per line from 800, so the invoice's 15th line (index 14) lands at 800-210=590.
        /// </summary>
        public static byte[] Pdf(string[] lines, int pages = 1)
        {
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            for (var p = 0; p < pages; p++)
            {
                var page = builder.AddPage(PageSize.A4);
                for (var i = 0; i < lines.Length; i++)
                    page.AddText(lines[i], 10, new PdfPoint(50, 800 - 15 * i), font);
            }
            return builder.Build();
        }
    }
}
