/*
 * Tests the OCR extender and the VAT-register worker, giving each test a fresh Host so that
 * sessions and rows are not shared. Bound builds a purchase entry whose extender is preloaded from
 * serialized JSON; the DocOCR behind it holds only a seller tax number, which feeds the seller
 * lookup tests. Other tests go through attached PDFs and the OCR class. Together they check
 * configuration read-back, reuse and replacement of the result saved as Ocr.txt, the seller search
 * order, the viewer picked for the application type, and the messages OCR returns.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using OcrComarchLib;
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.UI;
using Soneta.EwidencjaVat;
using Xunit;

namespace ocrExt.Tests
{
    public class ExtenderTests
    {
        /// <summary>
        /// AddRow gives the entry its session; without it the entry's Session stays null and its
        /// module lookups have nothing to work with.
        /// </summary>
        private static OCRDokExtender Bound(Host host, string tin)
        {
            var dok = new ZakupEwidencja();
            EwidencjaVatModule.GetInstance(host.Session).DokEwidencja.AddRow(dok);
            var ext = new OCRDokExtender { Dokument = dok };
            ext.InitFromText(JsonConvert.SerializeObject(new DocOCR { SellerContractor = { Tin = tin } }));
            return ext;
        }

        [Fact]
        public void CredentialsReadBackTheLastValueFromTheConfigurationSession()
        {
            var host = new Host();
            host.Credentials("pierwszy", "s1");
            host.Credentials("drugi", "s2");

            var cfg = new CfgOCRExtender { Session = host.Login.ConfigSession };
            Assert.Equal(("drugi", "s2"), (cfg.apiKey, cfg.apiSecret));
            Assert.Equal("", new CfgOCRExtender { Session = new Login("inna").ConfigSession }.apiKey);
        }

        [Fact]
        public void SavedResultIsReusedWithoutTheService()
        {
            var host = new Host();
            var dok = host.Entry(new ZakupEwidencja(), Host.Invoice);
            new OcrDokEwidencjiWorker { Dokument = dok, Wsadowy = true }.OCRDokument();
            host.Credentials("", "");
            dok.NumerDokumentu = "";

            new OcrDokEwidencjiWorker { Dokument = dok, Wsadowy = true }.OCRDokument();

            Assert.Equal("FV/1/2026", dok.NumerDokumentu);
        }

        [Fact]
        public void NewSaveReplacesTheSavedResult()
        {
            var host = new Host();
            var ext = Bound(host, "111");
            ext.ZapiszOcr();
            ext.DocOcr.SellerContractor.Tin = "222";
            ext.ZapiszOcr();

            Assert.Single(ext.Dokument.Attachments, a => a.Name == "Ocr.txt");
            Assert.Equal("222", new OCRDokExtender { Dokument = ext.Dokument }.DocOcr.SellerContractor.Tin);
        }

        [Fact]
        public void SellerIsLookedUpByEuVatThenNipThenDigits()
        {
            var host = new Host();
            var byEuVat = host.Kontrahent("A", euVat: "PL5260001246");
            host.Kontrahent("B", nip: "PL5260001246");
            var byNip = host.Kontrahent("C", nip: "5260001246");
            var byDigits = host.Kontrahent("D", nip: "777-000-12-46");

            Assert.Same(byEuVat, Bound(host, "PL5260001246").GetKnt());
            Assert.Same(byNip, Bound(host, "5260001246").GetKnt());
            Assert.Same(byDigits, Bound(host, "7770001246").GetKnt());
            Assert.Null(Bound(host, "").GetKnt());
            Assert.Null(Bound(host, null).GetKnt());
        }

        [Fact]
        public void BlockedSellerIsPassedOverByTheKeysButNotByTheScan()
        {
            var host = new Host();
            host.Kontrahent("Zablokowany", euVat: "5260001246", blokada: true);
            host.Kontrahent("Zablokowany NIP", nip: "5260001246", blokada: true);
            var open = host.Kontrahent("Otwarty", nip: "5260001246");
            var blockedOnly = host.Kontrahent("Tylko zablokowany", nip: "7770001246", blokada: true);

            Assert.Same(open, Bound(host, "5260001246").GetKnt());
            Assert.Same(blockedOnly, Bound(host, "777-000-12-46").GetKnt());
        }

        [Theory]
        [InlineData(true, "PdfViewer")]
        [InlineData(false, "Soneta.Forms.Controls.PdfiumPdfViewerEdit,Soneta.Forms")]
        public void FormShowsThePdfInTheViewerOfTheApplication(bool is365, string viewer)
        {
            var host = new Host();
            var dok = host.Entry(new ZakupEwidencja(), Host.Invoice);
            // BusApplication.Instance is static and shared by all tests, hence the reset in
            // finally.
            BusApplication.Instance.Is365 = is365;
            try
            {
                var ext = new OCRDokExtender { Dokument = dok };
                Assert.True(ext.IsVisible);
                Assert.Equal(viewer, ((UserControlElement)ext.GetSource()).TypeName);
                Assert.Equal(Host.Pdf(Host.Invoice).Length, ext.AttachmentData.Length);
            }
            finally
            {
                BusApplication.Instance.Is365 = false;
            }
        }

        [Fact]
        public void FormHasNoDataForAnAttachmentThatIsNotAPdf()
        {
            var host = new Host();
            var dok = host.Entry(new ZakupEwidencja(), Host.Invoice);
            host.Attach(dok, "skan.jpg", new byte[] { 1, 2, 3 });
            var ext = new OCRDokExtender { Dokument = dok };
            // Selecting the jpg attachment must give null data even though the entry also holds a
            // PDF.
            ext.Attachment = dok.Attachments.Single(a => a.Name == "skan.jpg");

            Assert.Null(ext.AttachmentData);
        }

        [Fact]
        public void OcrReportsWhatStoppedIt()
        {
            var host = new Host();
            var dok = host.Entry(new ZakupEwidencja(), Host.Invoice);
            var noPdf = new ZakupEwidencja();
            EwidencjaVatModule.GetInstance(host.Session).DokEwidencja.AddRow(noPdf);
            var manyPages = host.Entry(new ZakupEwidencja());
            manyPages.Attachments.Single().LoadFromStream(new System.IO.MemoryStream(Host.Pdf(Host.Invoice, pages: 90)));

            Assert.Equal("Brak załącznika", new OCRDokExtender { Dokument = noPdf }.OCR());
            Assert.Null(new OCRDokExtender { Dokument = dok }.OCR());
            var rebound = new OCRDokExtender { Dokument = dok };
            rebound.Dokument = noPdf;
            Assert.Null(rebound.DocOcr);
            Assert.Equal("Brak załącznika", rebound.OCR());
            Assert.Equal("UWAGA! W Pakiecie pozostało 9 stron", new OCRDokExtender { Dokument = manyPages }.OCR());
            host.Credentials("", "");
            Assert.Equal(OCR.OCRDocument("", "", "").Message, new OCRDokExtender { Dokument = dok }.OCR());
        }
    }
}
