/*
 * Adds an "OCR/OCR Dokument" toolbar action to BasicDocument rows, registered as a worker for that
 * type. The action runs OCR only when no "Ocr.txt" result is stored. It then looks up the seller
 * and fills the document's DbTuple through OcrTupleWorker.UzupelnjDokument. When no seller is
 * found, it asks whether to create one and fills the tuple with the new contractor or with none.
 */
using Soneta.Business;
using Soneta.Business.UI;
using Soneta.Core;
using Soneta.EwidencjaVat;
using Soneta.Kasa;
using Soneta.Types;
using Soneta.Workflow.Dms;
using System;

[assembly: Worker(typeof(ocrExt.OcrBasicDocWorker), typeof(BasicDocument))]

namespace ocrExt
{
    public class OcrBasicDocWorker
    {
        [Context()]
        public BasicDocument Dokument { get; set; }

        private OCRDokExtender ocrExt = new OCRDokExtender();

        [Action("OCR/OCR Dokument", Mode = ActionMode.SingleSession, Target = ActionTarget.ToolbarWithText)]
        public object OCRDokument()
        {
            // A fresh extender per call, so nothing from an earlier run is kept.
            ocrExt = new OCRDokExtender();
            ocrExt.Dokument = Dokument;
            if (ocrExt.OcrAttachment == null)
            {
                // The message returned by OCR, such as a page warning, is discarded here.
                ocrExt.OCR();
            }

            if (ocrExt.DocOcr != null)
            {
                var knt = ocrExt.GetKnt();
                if (knt != null)
                {
                    // UzupelnjDokument builds its own extender and reloads the OCR result from
                    // attachments instead of using this one's DocOcr.
                    return OcrTupleWorker.UzupelnjDokument(knt, Dokument.DbTuple);
                }
                else
                {
                    return new MessageBoxInformation()
                    {

                        Text = "Nie mogę znaleźć kontrahenta. Czy chcesz założyć?",
                        YesHandler = () =>
                        {
                            // Creating the contractor commits before the fill opens its own
                            // transaction.
                            knt = ocrExt.UtworzNowegoKnt();
                            return OcrTupleWorker.UzupelnjDokument(knt, Dokument.DbTuple);
                        },
                        NoHandler = () =>
                        {
                            return OcrTupleWorker.UzupelnjDokument(null, Dokument.DbTuple);
                        }
                    };

                }
            }
            return null;


        }

        /// <summary>
        /// Visible only when the document has a DbTuple and at least one attachment of any type.
        /// </summary>
        public static bool IsVisibleOCRDokument(BasicDocument dok)
        {
            if (dok.DbTuple != null && dok.Attachments.Count > 0)
            {
                return true;
            }
            return false;
        }
    }
}
