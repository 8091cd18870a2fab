/*
 * Tests the OCR workers for tuples and for basic documents. With a default database the worker
 * writes into the tuple's named fields. With the other layout, chosen by database name, it writes
 * into a feature, the linked basic document and different fields. The basic-document action is
 * checked for visibility first and then writes into the tuple it is linked to.
 */
using System;
using Soneta.Business;
using Soneta.Kasa;
using Soneta.Types;
using Soneta.Workflow.Dms;
using Xunit;

namespace ocrExt.Tests
{
    public class TupleTests
    {
        [Fact]
        public void TupleIsFilledWithTheSumsOfItsVatPositions()
        {
            var host = new Host();
            var seller = host.Kontrahent("Firma Test", nip: "1234567890");
            var tuple = host.Tuple();
            host.Attach(tuple, "faktura.pdf", Host.Pdf(Host.Invoice));

            // On a tuple the worker returns the string "Gotowe" when it has finished.
            Assert.Equal("Gotowe", new OcrTupleWorker { Dokument = tuple }.OCRDokument());

            // The seller is found through the NIP the invoice shares with the contractor created
            // above.
            Assert.Same(seller, tuple.Fields["Kontrahent"]);
            Assert.Equal("FV/1/2026", tuple.Fields["NumerObcy"]);
            Assert.Equal((Date)new DateTime(2026, 12, 1), tuple.Fields["DataDokumentu"]);
            Assert.Equal((Date)new DateTime(2026, 11, 30), tuple.Fields["DataOperacji"]);
            Assert.Equal((Currency)150m, tuple.Fields["KwotaNetto"]);
            // Net is the sum of the VAT lines' first amounts (150) and gross is the sum of their
            // last amounts (177).
            Assert.Equal((Currency)177m, tuple.Fields["KwotaBrutto"]);
        }

        [Fact]
        public void BaniaDatabaseGetsTheOtherLayout()
        {
            var host = new Host("Bania Kraków");
            var seller = host.Kontrahent("Firma Test", nip: "1234567890");
            // A basic document is needed here, because this layout puts the foreign number and the
            // issue date on it.
            var tuple = host.Tuple(withBasicDocument: true);
            host.Attach(tuple, "faktura.pdf", Host.Pdf(Host.Invoice));

            new OcrTupleWorker { Dokument = tuple }.OCRDokument();

            Assert.Same(seller, tuple.Features["TupleKnt"]);
            // In this layout the contractor goes only into the TupleKnt feature and the Kontrahent
            // field stays empty.
            Assert.Null(tuple.Fields["Kontrahent"]);
            Assert.Equal("FV/1/2026", tuple.BasicDocument.ForeignSign);
            Assert.Equal(new DateTime(2026, 12, 1), tuple.BasicDocument.DateOfDispatch.Value);
            Assert.Equal((Date)new DateTime(2026, 11, 30), tuple.Fields["DataOperacji"]);
            // The payment method is resolved by name to the row Host seeded.
            Assert.Same(host.Kasa.SposobyZaplaty.WgNazwy["Przelew"], tuple.Fields["Forma płatności"]);
            Assert.Equal(new DateTime(2026, 12, 15), tuple.Termin.Value);
            // Only the gross total is stored, in a field called Kwota.
            Assert.Equal((Currency)177m, tuple.Fields["Kwota"]);
        }

        /// <summary>
        /// "bt" matches but "bt2" does not, so the check is not a plain prefix test. Upper case
        /// "TERMA" also matches.
        /// </summary>
        [Theory]
        [InlineData("Bania Kraków", true)]
        [InlineData("TERMA", true)]
        [InlineData("bt", true)]
        [InlineData("bt2", false)]
        public void OtherLayoutIsChosenByDatabaseName(string database, bool other)
        {
            // A bare login is enough here; no Host seeding is needed to decide the layout.
            Assert.Equal(other, OcrTupleWorker.isBania(new Login(database).CreateSession()));
        }

        [Fact]
        public void BasicDocumentPdfFillsItsTuple()
        {
            var host = new Host();
            host.Kontrahent("Firma Test", nip: "1234567890");
            var dok = host.Tuple(withBasicDocument: true).BasicDocument;
            host.Attach(dok, "faktura.pdf", Host.Pdf(Host.Invoice));
            // The action is visible because the document has both a tuple and an attachment.
            Assert.True(OcrBasicDocWorker.IsVisibleOCRDokument(dok));

            new OcrBasicDocWorker { Dokument = dok }.OCRDokument();

            // The results land in the linked tuple, not on the basic document.
            Assert.Equal("FV/1/2026", dok.DbTuple.Fields["NumerObcy"]);
            Assert.Equal((Currency)177m, dok.DbTuple.Fields["KwotaBrutto"]);
        }

        [Fact]
        public void BasicDocumentActionNeedsATupleAndAnAttachment()
        {
            var host = new Host();
            var withoutAttachment = host.Tuple(withBasicDocument: true).BasicDocument;
            var withoutTuple = new BasicDocument();
            DmsModule.GetInstance(host.Session).BasicDocuments.AddRow(withoutTuple);
            host.Attach(withoutTuple, "faktura.pdf", Host.Pdf(Host.Invoice));

            // A tuple alone is not enough; an attachment alone is not enough either.
            Assert.False(OcrBasicDocWorker.IsVisibleOCRDokument(withoutAttachment));
            Assert.False(OcrBasicDocWorker.IsVisibleOCRDokument(withoutTuple));
        }
    }
}
