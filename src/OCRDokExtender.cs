/*
 * Links a document row to OCR results. It picks the document's PDF attachment and sends a
 * temporary copy to the OcrComarchLib OCR service with the key and secret from CfgOCRExtender,
 * keeping the parsed result in DocOcr. The result is saved as JSON in an attachment named
 * "Ocr.txt" and read back whenever Dokument is assigned, so workers that check OcrAttachment first
 * can skip the service. From DocOcr it finds or creates the seller as a Kontrahent, and it exposes
 * the PDF stream and a viewer element to show it. Dokument must be set first, because the other
 * members read it.
 */
using Newtonsoft.Json;
using OcrComarchLib;
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.Db;
using Soneta.Business.UI;
using Soneta.Core;
using Soneta.CRM;
using Soneta.Workflow.Dms;
using System;
using System.Collections.Generic;
using System.IO;

namespace ocrExt
{
    public class OCRDokExtender
    {

        #region implementacja interface
        /// <summary>
        /// Backing field for Dokument; null until the context or a worker assigns a row.
        /// </summary>
        private GuidedRow dok;

        [Context()]
        public Context Context { get; set; }

        [Context()]
        public GuidedRow Dokument
        {
            get { return dok; }
            set
            {
                // Assigning the same row again does nothing, so OCR data already loaded for it is
                // kept.
                if (dok != value)
                {
                    dok = value;
                    // Nothing of the previous document is kept.
                    DocOcr = null;
                    Attachment = null;
                    // Dokument already returns the new row here, so the search looks at the new
                    // document's attachments.
                    if (OcrAttachment != null)
                    {
                        OdczytajOCR();
                    }
                    // Every PDF found overwrites Attachment, so with several PDFs the last one in
                    // enumeration order wins. ToUpper makes "pdf" and "Pdf" match too.
                    foreach (var att in dok.Attachments)
                    {
                        if (att.Extension.ToUpper() == "PDF")
                        {
                            Attachment = att;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first attachment whose name is exactly "Ocr.txt" (case-sensitive), or null.
        /// Each read enumerates the attachments again.
        /// </summary>
        public Attachment OcrAttachment
        {
            get
            {
                foreach (var att in Dokument.Attachments)
                {
                    if (att.Name == "Ocr.txt")
                    {
                        return att;
                    }
                }
                return null;
            }
        }

        public DocOCR DocOcr { get; set; }

        /// <summary>
        /// True only for the three document kinds that the OCR workers are registered for.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                return
                    Dokument is DokEwidencji
                    || Dokument is Soneta.Core.DbTuples.DbTuple
                    || Dokument is BasicDocument;
            }
        }

        public void ZapiszOcr()
        {

            if (DocOcr != null)
            {
                var fileName = Path.GetTempPath() + "\\Ocr.txt";

                // Serialized with default Json.NET settings, the same ones OdczytajOCR uses to
                // deserialize it.
                File.WriteAllText(fileName, JsonConvert.SerializeObject(DocOcr));

                if (File.Exists(fileName))
                {

                    //jezeli juz zostal dodany to usun
                    if (OcrAttachment != null)
                    {
                        // The old result is deleted and committed first, so OcrAttachment
                        // afterwards finds only the new one.
                        using (var transaction = Dokument.Session.Logout(true))
                        {
                            OcrAttachment.Delete();
                            transaction.CommitUI();
                        }
                    }
                    using (var fs = File.OpenRead(fileName))
                    {
                        // dodaj nowy
                        using (var transaction = Dokument.Session.Logout(true))
                        {
                            // A new file attachment on Dokument is added to the Attachments table,
                            // then named "Ocr.txt" and filled from the temp file, all committed
                            // together.
                            var att = new Attachment(Dokument, AttachmentType.File);

                            var module = Soneta.Business.Db.BusinessModule.GetInstance(Dokument.Session);
                            module.Attachments.AddRow(att);
                            att.Name = "Ocr.txt";
                            att.LoadFromStream(fs);
                            transaction.CommitUI();
                        }
                    }

                }
                // The temp file is removed whether or not the existence check passed; File.Delete
                // does not throw for a missing file.
                File.Delete(fileName);
            }
        }

        public void OdczytajOCR()
        {
            try
            {
                // Any failure is swallowed and DocOcr keeps its previous value. This includes a
                // null OcrAttachment, a read error or malformed JSON.
                using var reader = new StreamReader(OcrAttachment.SaveToStream());

                var jsontext = reader.ReadToEnd();

                DocOcr = JsonConvert.DeserializeObject<DocOCR>(jsontext);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Unlike OdczytajOCR, a deserialization error propagates to the caller.
        /// </summary>
        public void InitFromText(string text)
        {
            DocOcr = JsonConvert.DeserializeObject<DocOCR>(text);
        }

        public Attachment Attachment { get; set; }

        #endregion //implementacja interface

        public object GetListAttachment()
        {
            return Dokument.Attachments;
        }

        /// <summary>
        /// Returns null on success when 10 or more pages remain, and a warning string when fewer
        /// remain. For example, 3 pages left gives "UWAGA! W Pakiecie pozostało 3 stron". It
        /// returns the service's Message when the response has no document, and "Brak załącznika"
        /// when no PDF was picked. If the response is null, numberOfPages stays 0 and the warning
        /// reports 0 pages.
        /// </summary>
        public object OCR()
        {
            if (Attachment != null)
            {

                // The PDF is copied to the temp folder under the attachment's own name, because
                // the OCR call takes a file path.
                var path = Path.GetTempPath() + "\\" + Attachment.Name;
                using (var pdf = Attachment.SaveToStream())
                    CopyStream(pdf, path);
                int numberOfPages = 0;
                if (File.Exists(path))
                {
                    var cfg = new CfgOCRExtender();
                    // The credentials come from the login's configuration session, not from the
                    // document's session.
                    cfg.Session = Dokument.Session.Login.ConfigSession;


                    OcrResp response = OcrComarchLib.OCR.OCRDocument(path, cfg.apiKey, cfg.apiSecret);
                    File.Delete(path);

                    if (response != null && response.Document != null)
                    {
                        DocOcr = response.Document;
                        // The result is saved and then re-read, so DocOcr ends up as the
                        // deserialized copy of what was stored in Ocr.txt.
                        ZapiszOcr();
                        OdczytajOCR();
                        numberOfPages = DocOcr.NumberOfPagesLeft;
                    }
                    else if (response != null && response.Document == null)
                    {
                        return response.Message;
                    }
                }


                if (numberOfPages < 10)
                {
                    return "UWAGA! W Pakiecie pozostało " + numberOfPages + " stron";
                }
            }
            else
            {
                return "Brak załącznika";
            }

            return null;
        }

        /// <summary>
        /// FileMode.Create overwrites any file already at destPath.
        /// </summary>
        public void CopyStream(Stream stream, string destPath)
        {
            using (var fileStream = new FileStream(destPath, FileMode.Create, FileAccess.Write))
            {

                stream.CopyTo(fileStream);
            }

        }


        /// <summary>
        /// Returns null when there is no OCR result. Otherwise it creates a Kontrahent from the OCR
        /// seller's name, tax number and address in its own committed transaction.
        /// </summary>
        public Kontrahent UtworzNowegoKnt()
        {
            Kontrahent knt = null;
            if (DocOcr != null)
            {//dodanie nowego kontrahenta
                using (var transaction = Dokument.Session.Logout(true))
                {

                    var crm = CRMModule.GetInstance(Dokument.Session);
                    knt = new Kontrahent();
                    crm.Kontrahenci.AddRow(knt);
                    // The code is set to the literal "?" and is not derived from the OCR data.
                    knt.Kod = "?";
                    knt.Nazwa = DocOcr.SellerContractor.CompanyName;
                    knt.EuVAT = DocOcr.SellerContractor.Tin;
                    knt.Adres.Ulica = DocOcr.SellerContractor.Street;
                    knt.Adres.NrDomu = DocOcr.SellerContractor.StreetNumber;
                    knt.Adres.NrLokalu = DocOcr.SellerContractor.ApartmentsNumber;
                    knt.Adres.KodPocztowyS = DocOcr.SellerContractor.PostCode;
                    knt.Adres.Poczta = DocOcr.SellerContractor.PostOffice;
                    knt.Adres.Miejscowosc = DocOcr.SellerContractor.City;

                    transaction.CommitUI();
                }
            }

            return knt;
        }

        /// <summary>
        /// Searches in three steps: the EuVAT index, then the NIP index, both limited to rows with
        /// Blokada false, then a scan of all contractors. The scan compares numbers with hyphens
        /// removed, so "123-456-78-90" from OCR matches a stored NIP "1234567890". The scan has no
        /// Blokada filter. Returns null when nothing matches or DocOcr is null.
        /// </summary>
        public Soneta.CRM.Kontrahent GetKnt()
        {
            Soneta.CRM.Kontrahent knt = null;
            if (DocOcr != null)
            {//szukanie kontrahenta
                var nip = DocOcr.SellerContractor.Tin;
                // An empty or missing tax number skips the search, so the result is null.
                if (!string.IsNullOrEmpty(nip))
                {
                    var crm = CRMModule.GetInstance(Dokument.Session);
                    var noBlock = new FieldCondition.Equal("Blokada", false);
                    knt = (Kontrahent)crm.Kontrahenci.WgEuVAT[nip][noBlock].CreateView().GetFirst();
                    if (knt == null)
                    {
                        knt = (Kontrahent)crm.Kontrahenci.WgNIP[nip][noBlock].CreateView().GetFirst();
                    }
                    if (knt == null)
                    {
                        foreach (Kontrahent k in crm.Kontrahenci)
                        {
                            var nipd = nip.Replace("-", "");
                            try
                            {
                                // The stored values are trimmed but the OCR number is not. A row
                                // whose NIP or EuVAT is null throws in Replace and is skipped by
                                // the empty catch.
                                if (nipd == k.NIP.Replace("-", "").Trim() || nipd == k.EuVAT.Replace("-", "").Trim())
                                {
                                    knt = k;
                                    break;
                                }
                            }
                            catch { }
                        }
                    }
                }
            }

            return knt;
        }

        /// <summary>
        /// Returns the stream only when Attachment is a PDF, compared case-insensitively; otherwise
        /// null.
        /// </summary>
        public NamedStream AttachmentData
        {
            get
            {
                if (Attachment != null)
                {
                    if (Attachment.Extension.ToUpper() == "PDF")
                    {
                        return Attachment.DataStream;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Both variants bind the viewer to AttachmentData through "{AttachmentData}"; only the
        /// control type differs, chosen by BusApplication.Instance.Is365.
        /// </summary>
        public UIElement GetSource()
        {
            if (BusApplication.Instance.Is365)
            {
                return new UserControlElement
                {
                    EditValue = "{AttachmentData}",
                    Width = "*",
                    Height = "*",
                    TypeName = @"PdfViewer"

                };
            }
            else
            {
                return new UserControlElement
                {
                    EditValue = "{AttachmentData}",
                    Width = "*",
                    Height = "*",
                    TypeName = @"Soneta.Forms.Controls.PdfiumPdfViewerEdit,Soneta.Forms"

                };
            }
        }
    }
}
