// Stand-in for the OCR service and its client. Instead of sending the file to a server it reads the PDF's
// text layer (PdfPig) and recognises one "Label: value" a line; every other line is ignored:
//   seller: Sprzedawca, NIP, Ulica, Nr domu, Nr lokalu, Kod pocztowy, Poczta, Miejscowosc
//   fields: Numer, Data wystawienia, Data sprzedazy, Termin platnosci (dates as yyyy-MM-dd), Forma platnosci
//   a VAT position: "VAT 23%: 100,00 23,00 123,00" (rate, net, VAT, gross; comma or dot decimals)
// A missing label leaves its value empty (a date null). Each account (API key) starts with 100 pages, and
// every document takes its pages from it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace OcrComarchLib
{
    public class OcrResp
    {
        public DocOCR Document { get; set; }
        public string Message { get; set; }
    }

    public class DocOCR
    {
        public int NumberOfPagesLeft { get; set; }
        public Contractor SellerContractor { get; set; } = new Contractor();
        public DocFields Fields { get; set; } = new DocFields();
        public List<VatPosition> VatPositions { get; set; } = new List<VatPosition>();
    }

    public class Contractor
    {
        public string CompanyName { get; set; } = "";
        public string Tin { get; set; } = "";
        public string Street { get; set; } = "";
        public string StreetNumber { get; set; } = "";
        public string ApartmentsNumber { get; set; } = "";
        public string PostCode { get; set; } = "";
        public string PostOffice { get; set; } = "";
        public string City { get; set; } = "";
    }

    public class DocFields
    {
        public string DocumentNumber { get; set; } = "";
        public DateTime? DateOfIssue { get; set; }
        public DateTime? DateofSale { get; set; }
        public DateTime? DueDate { get; set; }
        public string PaymentForm { get; set; } = "";
    }

    public class VatPosition
    {
        public decimal VatRate { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Vat { get; set; }
        public decimal Total { get; set; }
    }

    public static class OCR
    {
        private static readonly Dictionary<string, int> pagesLeft = new Dictionary<string, int>();
        private static readonly Regex vatLine = new Regex(@"^VAT\s*([\d.,]+)\s*%\s*:\s*([\d.,]+)\s+([\d.,]+)\s+([\d.,]+)$");

        public static OcrResp OCRDocument(string path, string apiKey, string apiSecret)
        {
            if (string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(apiSecret))
                return new OcrResp { Message = "Brak klucza lub sekretu API usługi OCR" };
            var doc = new DocOCR();
            int pages;
            try
            {
                using (var pdf = PdfDocument.Open(path))
                {
                    pages = pdf.NumberOfPages;
                    foreach (var page in pdf.GetPages())
                        foreach (var line in ContentOrderTextExtractor.GetText(page).Split('\n'))
                            Read(doc, line.Trim());
                }
            }
            catch (Exception e)
            {
                return new OcrResp { Message = "Nie można odczytać pliku PDF: " + e.Message };
            }
            doc.NumberOfPagesLeft = pagesLeft[apiKey] = pagesLeft.GetValueOrDefault(apiKey, 100) - pages;
            return new OcrResp { Document = doc };
        }

        private static void Read(DocOCR doc, string line)
        {
            var vat = vatLine.Match(line);
            if (vat.Success)
            {
                doc.VatPositions.Add(new VatPosition
                {
                    VatRate = Number(vat.Groups[1].Value),
                    Subtotal = Number(vat.Groups[2].Value),
                    Vat = Number(vat.Groups[3].Value),
                    Total = Number(vat.Groups[4].Value)
                });
                return;
            }
            var colon = line.IndexOf(':');
            if (colon < 0) return;
            var value = line.Substring(colon + 1).Trim();
            var seller = doc.SellerContractor;
            var fields = doc.Fields;
            switch (line.Substring(0, colon).Trim())
            {
                case "Sprzedawca": seller.CompanyName = value; break;
                case "NIP": seller.Tin = value; break;
                case "Ulica": seller.Street = value; break;
                case "Nr domu": seller.StreetNumber = value; break;
                case "Nr lokalu": seller.ApartmentsNumber = value; break;
                case "Kod pocztowy": seller.PostCode = value; break;
                case "Poczta": seller.PostOffice = value; break;
                case "Miejscowosc": seller.City = value; break;
                case "Numer": fields.DocumentNumber = value; break;
                case "Data wystawienia": fields.DateOfIssue = Day(value); break;
                case "Data sprzedazy": fields.DateofSale = Day(value); break;
                case "Termin platnosci": fields.DueDate = Day(value); break;
                case "Forma platnosci": fields.PaymentForm = value; break;
            }
        }

        private static decimal Number(string text) =>
            decimal.Parse(text.Replace(',', '.'), CultureInfo.InvariantCulture);

        private static DateTime? Day(string text) =>
            DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
                ? day : (DateTime?)null;
    }
}
