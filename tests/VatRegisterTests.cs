using System;
using System.Linq;
using Soneta.EwidencjaVat;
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

            Assert.Null(new OcrDokEwidencjiWorker { Dokument = dok }.OCRDokument());

            Assert.Same(seller, dok.Podmiot);
            Assert.Equal("FV/1/2026", dok.NumerDokumentu);
            Assert.Equal(new DateTime(2026, 12, 1), dok.DataDokumentu.Value);
            Assert.Equal(new DateTime(2026, 11, 30), dok.DataOperacji.Value);
            var elements = EwidencjaVatModule.GetInstance(host.Session).EleEwidencjiVATT.ToList();
            Assert.All(elements, e => Assert.IsType<ElemEwidencjiVATZakup>(e));
            Assert.Equal(new[] { "23% 100.00 23.00", "8% 50.00 4.00" },
                elements.Select(e => $"{e.DefinicjaStawki.Stawka} {e.Netto} {e.VAT}"));
            Assert.Single(dok.Attachments, a => a.Name == "Ocr.txt");
        }
    }
}
