/*
 * Adds the OCR action to DbTuple rows and provides the static fill routine that OcrBasicDocWorker
 * also calls. UzupelnjDokument reloads the stored OCR result from the tuple's attachments, or from
 * its BasicDocument when the tuple has none. It picks a payment method by matching the OCR payment
 * form against method names, then writes counterparty, number, dates and amounts. The fields
 * written depend on isBania, a check on the database name. One branch sets standard tuple fields
 * with net and gross sums. The other sets features, the basic document's foreign sign and dispatch
 * date, the payment form, the due date and the gross amount.
 */
using Soneta.Business;
using Soneta.Business.UI;
using Soneta.Config;
using Soneta.Core;
using Soneta.CRM;
using System;
using System.Linq;
using Soneta.Core.DbTuples;
using Soneta.Kasa;
using Soneta.Types;
using Soneta.Workflow.Dms;

[assembly: Worker(typeof(ocrExt.OcrTupleWorker), typeof(DbTuple))]

namespace ocrExt
{
    public class OcrTupleWorker
    {
        [Context()]
        public DbTuple Dokument { get; set; }

        #region test z banią

        private OCRDokExtender ocrExt = new OCRDokExtender();

        [Action("OCR/OCR Dokument", Mode = ActionMode.SingleSession, Target = ActionTarget.ToolbarWithText)]
        public object OCRDokument()
        {
            // A fresh extender per call; assigning Dokument loads any stored Ocr.txt into DocOcr.
            ocrExt = new OCRDokExtender();
            ocrExt.Dokument = Dokument;
            if (ocrExt.OcrAttachment == null)
            {
                ocrExt.OCR();
            }

            if (ocrExt.DocOcr != null)
            {
                var knt = ocrExt.GetKnt();
                if (knt != null)
                {
                    return UzupelnjDokument(knt, Dokument);
                }
                else
                {
                    return new MessageBoxInformation()
                    {

                        Text = "Nie mogę znaleźć kontrahenta. Czy chcesz założyć?",
                        YesHandler = () =>
                        {
                            knt = ocrExt.UtworzNowegoKnt();
                            return UzupelnjDokument(knt, Dokument);
                        },
                        NoHandler = () =>
                        {
                            return UzupelnjDokument(null, Dokument);
                        }
                    };

                }
            }
            return null;


        }

        /// <summary>
        /// True when the lowercased database name contains "bania" or "terma", or equals "bt". For
        /// example, "BT" gives true and "bta" gives false.
        /// </summary>
        public static bool isBania(Session sess)
        {
            var dbName = sess.Login.Database.Name.ToLower();
            if (dbName.Contains("bania") || dbName.Contains("terma") || dbName == "bt")
            {
                return true;
            }
            return false;
        }

        #endregion

        public static object UzupelnjDokument(Kontrahent knt, DbTuple Dokument)
        {

            using (var transaction = Dokument.Session.Logout(true))
            {
                // Assigning Dokument reads Ocr.txt from that row, so DocOcr here comes from the
                // stored attachment, not from the caller's extender.
                OCRDokExtender ocrExt = new OCRDokExtender();
                if (Dokument.Attachments.Count > 0)
                {
                    ocrExt.Dokument = Dokument;
                }
                else if (Dokument.BasicDocument != null)
                {
                    ocrExt.Dokument = Dokument.BasicDocument;
                }
                SposobZaplaty sposobZaplaty = null;
                SposobZaplaty sposobZaplatyCzesciowy = null;
                // A null form becomes "", which still matches a method whose trimmed lowercased
                // name is empty.
                var payment = (ocrExt.DocOcr.Fields.PaymentForm ?? "").Trim().ToLower();
                // A trimmed, case-insensitive exact name match wins and stops the loop. Otherwise
                // the last method whose name contains the form, or is contained in it, becomes the
                // partial match. With form "przelew 14 dni", a method "Przelew" is a partial
                // match.
                foreach (var element in Soneta.Kasa.StaticsKasaModule.GetKasa(Dokument.Session).SposobyZaplaty)
                {
                    if(element.Nazwa.ToLower().Trim()== payment)
                    {
                        sposobZaplaty = element;
                        break;
                    }
                    // An empty OCR form matches no name.
                    if (payment != "" && element.Nazwa.ToLower().Contains(payment))
                    {
                        sposobZaplatyCzesciowy = element;
                    }
                    // The method name is lowercased but not trimmed here, unlike in the exact
                    // check.
                    if (payment.Contains(element.Nazwa.ToLower()))
                    {
                        sposobZaplatyCzesciowy = element;
                    }
                }

                // The partial match is used only when no exact match was found.
                if(sposobZaplaty==null && sposobZaplatyCzesciowy!=null)
                {
                    sposobZaplaty = sposobZaplatyCzesciowy;
                }
                

                if (!isBania(Dokument.Session))
                {
                    if (knt != null)
                        Dokument.Fields["Kontrahent"] = knt;

                    Dokument.Fields["NumerObcy"] = ocrExt.DocOcr.Fields.DocumentNumber;

                    Dokument.Fields["DataDokumentu"] = (Date)ocrExt.DocOcr.Fields.DateOfIssue;
                    Dokument.Fields["DataOperacji"] = (Date)ocrExt.DocOcr.Fields.DateofSale;
                    // Sums every VAT position, including zero ones. For example, 100/123 and 50/54
                    // give KwotaNetto 150 and KwotaBrutto 177.
                    decimal subtotal = 0;
                    decimal total = 0;
                    foreach (var pos in ocrExt.DocOcr.VatPositions)
                    {
                        subtotal += pos.Subtotal;
                        total += pos.Total;

                    }
                    Dokument.Fields["KwotaNetto"] = (Currency)subtotal;

                    Dokument.Fields["KwotaBrutto"] = (Currency)total;

                }
                else
                {
                    // In this branch the contractor goes into the "TupleKnt" feature instead of
                    // the Kontrahent field.
                    if (knt != null)
                        Dokument.Features["TupleKnt"] = knt;

                    // Foreign sign and dispatch date are set only when the tuple has a basic
                    // document.
                    if (Dokument.BasicDocument != null)
                    {
                        Dokument.BasicDocument.ForeignSign = ocrExt.DocOcr.Fields.DocumentNumber;

                        Dokument.BasicDocument.DateOfDispatch = (Date)ocrExt.DocOcr.Fields.DateOfIssue;

                    }
                    Dokument.Fields["DataOperacji"] = (Date)ocrExt.DocOcr.Fields.DateofSale;
                    decimal subtotal = 0;
                    decimal total = 0;
                    foreach (var pos in ocrExt.DocOcr.VatPositions)
                    {
                        subtotal += pos.Subtotal;
                        total += pos.Total;

                    }
                    // The payment form field is left unchanged when no method matched.
                    if (sposobZaplaty != null)
                    {
                        Dokument.Fields["Forma płatności"] = sposobZaplaty;
                    }
                    Dokument.Termin = (Date)ocrExt.DocOcr.Fields.DueDate;

                    // Kwota receives the gross total.
                    Dokument.Fields["Kwota"] = (Currency)total;

                }

                // All field changes of either branch are committed together.
                transaction.CommitUI();
            }
            return "Gotowe";
        }

        /// <summary>
        /// Visible whenever the tuple has at least one attachment of any type.
        /// </summary>
        public static bool IsVisibleOCRDokument(DbTuple dok)
        {
            if (dok.Attachments.Count > 0)
            {
                return true;
            }
            return false;
        }
    }
}
