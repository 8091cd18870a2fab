/*
 * Tests the OCR worker on VAT register entries. It fills the entry's seller, number and dates,
 * adds one VAT element per rate line and saves an Ocr.txt attachment. When OCR finds a due date
 * and method it replaces the payment, unless the entry's features already set them. An unknown
 * seller leads to a yes/no question, or to no question in batch mode, and a yes creates the
 * contractor.
 */
using System;
using System.Linq;
using Soneta.Business;
using Soneta.CRM;
using Soneta.EwidencjaVat;
using Soneta.Types;
using Xunit;

namespace ocrExt.Tests
{
    public class VatRegisterTests
    {
        [Fact]
        public void PurchaseEntryIsFilledFromItsPdf()
        {
            var host = new Host();
            var seller = host.Kontrahent("Firma Test", nip: "1234567890");
            var dok = host.Entry(new ZakupEwidencja(), Host.Invoice);

            // A null result means no question was needed, because the seller was found by NIP.
            Assert.Null(new OcrDokEwidencjiWorker { Dokument = dok }.OCRDokument());

            Assert.Same(seller, dok.Podmiot);
            Assert.Equal("FV/1/2026", dok.NumerDokumentu);
            Assert.Equal(new DateTime(2026, 12, 1), dok.DataDokumentu.Value);
            Assert.Equal(new DateTime(2026, 11, 30), dok.DataOperacji.Value);
            var elements = EwidencjaVatModule.GetInstance(host.Session).EleEwidencjiVATT.ToList();
            Assert.All(elements, e => Assert.IsType<ElemEwidencjiVATZakup>(e));
            // Each element shows its rate, net and VAT. The comma amounts from the PDF become
            // decimals printed with a dot.
            Assert.Equal(new[] { "23% 100.00 23.00", "8% 50.00 4.00" },
                elements.Select(e => $"{e.DefinicjaStawki.Stawka} {e.Netto} {e.VAT}"));
            // The recognized text is kept as exactly one attachment named Ocr.txt.
            Assert.Single(dok.Attachments, a => a.Name == "Ocr.txt");

            // A second run replaces the entry's elements and leaves another entry's alone.
            new OcrDokEwidencjiWorker { Dokument = host.Entry(new ZakupEwidencja(), Host.Invoice) }.OCRDokument();
            // Rerunning on dok replaces its two elements. The other entry adds two more, so the
            // count is 2+2=4 rather than 6.
            new OcrDokEwidencjiWorker { Dokument = dok }.OCRDokument();
            Assert.Equal(4, EwidencjaVatModule.GetInstance(host.Session).EleEwidencjiVATT.Count);
        }

        [Fact]
        public void SalesEntryGetsSalesElementsWithoutZeroNetAndWithTheAccountFeature()
        {
            var host = new Host();
            host.Kontrahent("Firma Test", nip: "1234567890");
            // A zero-net rate line is added so the test can check that it is skipped.
            var dok = host.Entry(new SprzedazEwidencja(), Host.Invoice.Append("VAT 0%: 0,00 0,00 0,00").ToArray());
            // The account set on the entry is copied to each element under the ZadaniowkaKonto
            // feature.
            dok.Features["ZadaniowkaKontoVat"] = "221-1";

            new OcrDokEwidencjiWorker { Dokument = dok }.OCRDokument();

            var elements = EwidencjaVatModule.GetInstance(host.Session).EleEwidencjiVATT.ToList();
            Assert.Equal(2, elements.Count);
            Assert.All(elements, e => Assert.IsType<ElemEwidencjiVATSprzedaz>(e));
            Assert.All(elements, e => Assert.Equal("221-1", e.Features["ZadaniowkaKonto"]));
        }

        [Fact]
        public void PaymentComesFromOcrUnlessTheFeaturesSayOtherwise()
        {
            var host = new Host();
            host.Kontrahent("Firma Test", nip: "1234567890");
            var fromOcr = host.Entry(new ZakupEwidencja(), Host.Invoice);
            var fromFeatures = host.Entry(new ZakupEwidencja(), Host.Invoice);
            // These features take priority over the method and due date read by OCR.
            fromFeatures.Features["ZadaniowkaPlatnosc"] = "Gotówka";
            fromFeatures.Features["ZadaniowkaTermin"] = (Date)new DateTime(2027, 1, 31);

            new OcrDokEwidencjiWorker { Dokument = fromOcr }.OCRDokument();
            new OcrDokEwidencjiWorker { Dokument = fromFeatures }.OCRDokument();

            var ocrPayment = fromOcr.Platnosci.GetFirst();
            Assert.Equal("Przelew", ocrPayment.SposobZaplaty.Nazwa);
            // Without the features, the OCR due date and the "Przelew" method replace the seeded
            // cash payment's values.
            Assert.Equal(new DateTime(2026, 12, 15), ocrPayment.Termin.Value);
            var featurePayment = fromFeatures.Platnosci.GetFirst();
            Assert.Equal("Gotówka", featurePayment.SposobZaplaty.Nazwa);
            Assert.Equal(new DateTime(2027, 1, 31), featurePayment.Termin.Value);
        }

        [Theory]
        [InlineData("t")]
        [InlineData("n")]
        [InlineData("wsadowy")]
        public void UnknownSellerIsAskedAboutUnlessInBatchMode(string answer)
        {
            var host = new Host();
            var dok = host.Entry(new ZakupEwidencja(), Host.Invoice);
            // Batch mode is on only for the "wsadowy" case.
            var worker = new OcrDokEwidencjiWorker { Dokument = dok, Wsadowy = answer == "wsadowy" };

            var result = worker.OCRDokument();

            if (answer == "wsadowy")
                Assert.Null(result);
            else
            {
                var box = Assert.IsType<MessageBoxInformation>(result);
                // While the question is open, the seller is still empty.
                Assert.Null(dok.Podmiot);
                // Both answers finish with "Gotowe"; only the yes handler creates the contractor.
                Assert.Equal("Gotowe", (answer == "t" ? box.YesHandler : box.NoHandler)());
            }
            // The invoice number is filled in every case, whatever the answer.
            Assert.Equal("FV/1/2026", dok.NumerDokumentu);
            // Host seeds no contractors, so at most the one created by the worker can exist.
            var created = CRMModule.GetInstance(host.Session).Kontrahenci.SingleOrDefault();
            Assert.Same(created, dok.Podmiot);
            Assert.Equal(answer == "t", created != null);
            if (created != null)
                Assert.Equal("? Firma Test 1234567890 Polna 1/2 30-001 Krakow Krakow", string.Join(" ", created.Kod,
                    created.Nazwa, created.EuVAT, created.Adres.Ulica, created.Adres.NrDomu + "/" + created.Adres.NrLokalu,
                    created.Adres.KodPocztowyS, created.Adres.Poczta, created.Adres.Miejscowosc));
        }
    }
}
