/*
 * Adds the OCR action to DokEwidencji and fills that document directly from the OCR result. After
 * the OCR step and seller lookup, UzupelnjDokument sets the counterparty, number and dates. When
 * the OCR result has VAT positions, it also replaces the document's VAT elements for sales or
 * purchase documents and adjusts the first payment's method and due date. Those come from the OCR
 * payment form and from the document's "ZadaniowkaPlatnosc" and "ZadaniowkaTermin" features. When
 * Wsadowy is set, no question is asked and the document is filled even without a contractor.
 */
using Soneta.Business;
using Soneta.Business.UI;
using Soneta.Core;
using Soneta.EwidencjaVat;
using Soneta.Kasa;
using Soneta.Types;
using System;
using System.Diagnostics;
using System.Linq;

[assembly: Worker(typeof(ocrExt.OcrDokEwidencjiWorker), typeof(DokEwidencji))]

namespace ocrExt
{
    public class OcrDokEwidencjiWorker
    {
        [Context()]
        public DokEwidencji Dokument { get; set; }

        private OCRDokExtender ocrExt = new OCRDokExtender();

        public bool Wsadowy { get; set; }

        [Action("OCR/OCR Dokument", Mode = ActionMode.SingleSession, Target = ActionTarget.ToolbarWithText)]
        public object OCRDokument()
        {
            // Writes a trace line under the "OCRDokument" category.
            Trace.WriteLine("OCRDokument", "OCRDokument");
            ocrExt = new OCRDokExtender();
            ocrExt.Dokument = Dokument;
            if (ocrExt.OcrAttachment == null)
            {
                ocrExt.OCR();
            }

            if (ocrExt.DocOcr != null)
            {
                var knt = ocrExt.GetKnt();
                // When a contractor is found or Wsadowy is set, the fill runs with knt possibly
                // null, its "Gotowe" result is discarded, and the action returns null.
                if (knt != null || Wsadowy)
                {
                    UzupelnjDokument(knt);
                }
                else
                {
                    return new MessageBoxInformation()
                    {

                        Text = "Nie mogę znaleźć kontrahenta. Czy chcesz założyć?",
                        YesHandler = () =>
                        {
                            knt = ocrExt.UtworzNowegoKnt();
                            return UzupelnjDokument(knt);
                        },
                        NoHandler = () =>
                        {
                            return UzupelnjDokument(null);
                        }
                    };

                }
            }
            return null;
        }

        /// <summary>
        /// Reads the ocrExt field, so it relies on OCRDokument having loaded DocOcr first. The
        /// handlers below call it after that point. All changes share one transaction and it
        /// returns "Gotowe".
        /// </summary>
        public object UzupelnjDokument(Soneta.CRM.Kontrahent knt)
        {

            using (var transaction = Dokument.Session.Logout(true))
            {
                // A null contractor leaves the current Podmiot unchanged.
                if (knt != null)
                    Dokument.Podmiot = knt;

                Dokument.NumerDokumentu = ocrExt.DocOcr.Fields.DocumentNumber;
                Dokument.DataDokumentu = (Date)ocrExt.DocOcr.Fields.DateOfIssue;
                Dokument.DataOperacji = (Date)ocrExt.DocOcr.Fields.DateofSale;

                Trace.WriteLine("UzupelnjDokument. Ilosc ElVat: " + ocrExt.DocOcr.VatPositions.Count, "OCRDokument");
                //generowani elementów evat
                if (ocrExt.DocOcr.VatPositions.Count > 0)
                {
                    // Payment handling further down is also inside this block, so with no VAT
                    // positions only the contractor, number and dates change.
                    var module = EwidencjaVatModule.GetInstance(Dokument.Session);
                    // A new run replaces the VAT elements of an earlier one instead of adding to them.
                    foreach (var old in module.EleEwidencjiVATT.Where(e => e.Dokument == Dokument))
                        old.Delete();

                    // The two type checks are independent. A document that is neither type loses
                    // its old VAT elements and gets no new ones.
                    if (Dokument is SprzedazEwidencja)
                    {
                        var vat = Dokument as SprzedazEwidencja;

                        foreach (var vatpos in ocrExt.DocOcr.VatPositions)
                        {
                            // Positions with zero net are skipped and create no element.
                            if (vatpos.Subtotal == 0)
                            {
                                continue;
                            }
                            var eleVat = new ElemEwidencjiVATSprzedaz(vat);
                            module.EleEwidencjiVATT.AddRow(eleVat);
                            // The rate definition is looked up among taxable rates by the OCR VAT
                            // rate divided by 100.
                            eleVat.DefinicjaStawki = Dokument.Module.DefStawekVat[StatusStawkiVat.Opodatkowana, new Percent(vatpos.VatRate / 100), false];
                            eleVat.Netto = (Currency)vatpos.Subtotal;
                            eleVat.VAT = (Currency)vatpos.Vat;
                            try
                            {
                                // Copies the document's "ZadaniowkaKontoVat" feature to the
                                // element. Any failure, such as a missing feature or a failed
                                // cast, is ignored and leaves it unset.
                                eleVat.Features["ZadaniowkaKonto"] = (string)Dokument.Features["ZadaniowkaKontoVat"];
                            }
                            catch { }
                        }
                    }
                    // Mirrors the sales branch for purchase documents, creating purchase VAT
                    // elements.
                    if (Dokument is ZakupEwidencja)
                    {
                        var vat = Dokument as ZakupEwidencja;

                        foreach (var vatpos in ocrExt.DocOcr.VatPositions)
                        {
                            if (vatpos.Subtotal == 0)
                            {
                                continue;
                            }

                            var eleVat = new ElemEwidencjiVATZakup(vat);
                            module.EleEwidencjiVATT.AddRow(eleVat);
                            eleVat.DefinicjaStawki = Dokument.Module.DefStawekVat[StatusStawkiVat.Opodatkowana, new Percent(vatpos.VatRate / 100), false];
                            eleVat.Netto = (Currency)vatpos.Subtotal;
                            eleVat.VAT = (Currency)vatpos.Vat;
                            try
                            {
                                eleVat.Features["ZadaniowkaKonto"] = (string)Dokument.Features["ZadaniowkaKontoVat"];
                            }
                            catch { }
                        }
                    }

                    //dodawanie platnosci 
                    if (!string.IsNullOrEmpty(ocrExt.DocOcr.Fields.PaymentForm))
                    {
#pragma warning disable PS001 // Sprawdza, czy tekst zawiera wykryty tekst
                        // Only the document's first payment is changed. Its method is kept when
                        // its name contains the OCR form case-insensitively: "Przelew bankowy"
                        // stays for OCR text "przelew".
                        var pl = (Platnosc)Dokument.Platnosci.CreateView().GetFirst();
                        if (!pl.SposobZaplaty.Nazwa.ToLower().Contains(ocrExt.DocOcr.Fields.PaymentForm.ToLower().Trim()))
                        {
                            // The lookup uses the OCR text as read, untrimmed and in its original
                            // case, and replaces the method only when a match is found.
                            var spz = pl.Module.SposobyZaplaty.WgNazwy[ocrExt.DocOcr.Fields.PaymentForm];
                            if (spz != null)
                                pl.SposobZaplaty = spz;
                        }
#pragma warning restore PS001 // Sprawdza, czy tekst zawiera wykryty tekst
                        // The due date is overwritten whenever the OCR payment form is non-empty.
                        pl.Termin = (Date)ocrExt.DocOcr.Fields.DueDate;
                    }
                    // Runs after the OCR-based block, so when both apply the feature values win
                    // for both method and due date.
                    var paymentType = (string)Dokument.Features["ZadaniowkaPlatnosc"];
                    if (!string.IsNullOrEmpty(paymentType))
                    {
                        paymentType = paymentType.ToLower().Trim();
                        var pl = (Platnosc)Dokument.Platnosci.CreateView().GetFirst();
                        if (!pl.SposobZaplaty.Nazwa.ToLower().Contains(paymentType))
                        {
                            // Looked up by the lowercased, trimmed feature text.
                            var spz = pl.Module.SposobyZaplaty.WgNazwy[paymentType];
                            if (spz != null)
                                pl.SposobZaplaty = spz;
                        }
                        pl.Termin = (Date)Dokument.Features["ZadaniowkaTermin"];
                    }
                }

                // Nothing above is persisted until this commit.
                transaction.CommitUI();
            }
            return "Gotowe";
        }

        /// <summary>
        /// Visible whenever the document has at least one attachment of any type.
        /// </summary>
        public static bool IsVisibleOCRDokument(DokEwidencji dok)
        {
            if (dok.Attachments.Count > 0)
            {
                return true;
            }
            return false;
        }
    }
}
