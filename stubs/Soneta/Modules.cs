// Stand-in for the ERP host's API (its Core, CRM, VAT register, cash and DMS modules): only what ocrExt
// and the example's host part call. Each module's tables are kept in memory per session.
using Soneta.Business;
using Soneta.Core;
using Soneta.Core.DbTuples;
using Soneta.CRM;
using Soneta.Kasa;
using Soneta.Types;
using Soneta.Workflow.Dms;

namespace Soneta.Core
{
    public enum StatusStawkiVat { Opodatkowana }

    public class DefinicjaStawkiVat : Row
    {
        public StatusStawkiVat Status { get; set; }
        public Percent Stawka { get; set; }
        public bool Blokada { get; set; }
    }

    public class DefStawekVatTable : Table<DefinicjaStawkiVat>
    {
        internal DefStawekVatTable(Session session) : base(session) { }
        public DefinicjaStawkiVat this[StatusStawkiVat status, Percent stawka, bool blokada] =>
            Where(d => d.Status == status && d.Stawka == stawka && d.Blokada == blokada).GetFirst();
    }

    public class CoreModule
    {
        private CoreModule(Session session) => DefStawekVat = new DefStawekVatTable(session);
        public static CoreModule GetInstance(Session session) => session.Get(() => new CoreModule(session));
        public DefStawekVatTable DefStawekVat { get; }
    }

    public class Adres
    {
        public string Ulica { get; set; } = "";
        public string NrDomu { get; set; } = "";
        public string NrLokalu { get; set; } = "";
        public string KodPocztowyS { get; set; } = "";
        public string Poczta { get; set; } = "";
        public string Miejscowosc { get; set; } = "";
    }

    public class DokEwidencji : GuidedRow
    {
        public Kontrahent Podmiot { get; set; }
        public string NumerDokumentu { get; set; } = "";
        public Date DataDokumentu { get; set; }
        public Date DataOperacji { get; set; }
        public CoreModule Module => CoreModule.GetInstance(Session);
        public SubTable<Platnosc> Platnosci => KasaModule.GetInstance(Session).Platnosci.Where(p => p.Dokument == this);
    }
}

namespace Soneta.Core.DbTuples
{
    public class DbTuple : GuidedRow
    {
        public FieldValues Fields { get; } = new FieldValues();
        public BasicDocument BasicDocument { get; set; }
        public Date Termin { get; set; }
    }

    public class DbTuplesModule
    {
        private DbTuplesModule(Session session) => DbTuples = new Table<DbTuple>(session);
        public static DbTuplesModule GetInstance(Session session) => session.Get(() => new DbTuplesModule(session));
        public Table<DbTuple> DbTuples { get; }
    }
}

namespace Soneta.Workflow.Dms
{
    public class BasicDocument : GuidedRow
    {
        public DbTuple DbTuple { get; set; }
        public string ForeignSign { get; set; } = "";
        public Date DateOfDispatch { get; set; }
    }

    public class DmsModule
    {
        private DmsModule(Session session) => BasicDocuments = new Table<BasicDocument>(session);
        public static DmsModule GetInstance(Session session) => session.Get(() => new DmsModule(session));
        public Table<BasicDocument> BasicDocuments { get; }
    }
}

namespace Soneta.CRM
{
    public class Kontrahent : GuidedRow
    {
        public string Kod { get; set; } = "";
        public string Nazwa { get; set; } = "";
        public string EuVAT { get; set; } = "";
        public string NIP { get; set; } = "";
        public Adres Adres { get; } = new Adres();
        public bool Blokada { get; set; }
    }

    public class KontrahentTable : Table<Kontrahent>
    {
        internal KontrahentTable(Session session) : base(session) { }
        public Key<SubTable<Kontrahent>> WgEuVAT => new Key<SubTable<Kontrahent>>(tin => WithKey(k => k.EuVAT, tin));
        public Key<SubTable<Kontrahent>> WgNIP => new Key<SubTable<Kontrahent>>(tin => WithKey(k => k.NIP, tin));
    }

    public class CRMModule
    {
        private CRMModule(Session session) => Kontrahenci = new KontrahentTable(session);
        public static CRMModule GetInstance(Session session) => session.Get(() => new CRMModule(session));
        public KontrahentTable Kontrahenci { get; }
    }
}

namespace Soneta.EwidencjaVat
{
    public class ZakupEwidencja : DokEwidencji { }

    public class SprzedazEwidencja : DokEwidencji { }

    public class ElemEwidencjiVAT : Row
    {
        protected ElemEwidencjiVAT(DokEwidencji dokument) => Dokument = dokument;
        public DokEwidencji Dokument { get; }
        public DefinicjaStawkiVat DefinicjaStawki { get; set; }
        public Currency Netto { get; set; }
        public Currency VAT { get; set; }
    }

    public class ElemEwidencjiVATSprzedaz : ElemEwidencjiVAT
    {
        public ElemEwidencjiVATSprzedaz(SprzedazEwidencja dokument) : base(dokument) { }
    }

    public class ElemEwidencjiVATZakup : ElemEwidencjiVAT
    {
        public ElemEwidencjiVATZakup(ZakupEwidencja dokument) : base(dokument) { }
    }

    public class EwidencjaVatModule
    {
        private EwidencjaVatModule(Session session)
        {
            DokEwidencja = new Table<DokEwidencji>(session);
            EleEwidencjiVATT = new Table<ElemEwidencjiVAT>(session);
        }
        public static EwidencjaVatModule GetInstance(Session session) => session.Get(() => new EwidencjaVatModule(session));
        public Table<DokEwidencji> DokEwidencja { get; }
        public Table<ElemEwidencjiVAT> EleEwidencjiVATT { get; }
    }
}

namespace Soneta.Kasa
{
    public class SposobZaplaty : Row
    {
        public string Nazwa { get; set; } = "";
    }

    public class SposobZaplatyTable : Table<SposobZaplaty>
    {
        internal SposobZaplatyTable(Session session) : base(session) { }
        public Key<SposobZaplaty> WgNazwy => new Key<SposobZaplaty>(nazwa => WithKey(s => s.Nazwa, nazwa).GetFirst());
    }

    public class Platnosc : Row
    {
        public Platnosc(DokEwidencji dokument) => Dokument = dokument;
        public DokEwidencji Dokument { get; }
        public SposobZaplaty SposobZaplaty { get; set; }
        public Date Termin { get; set; }
        public KasaModule Module => KasaModule.GetInstance(Session);
    }

    public class KasaModule
    {
        private KasaModule(Session session)
        {
            SposobyZaplaty = new SposobZaplatyTable(session);
            Platnosci = new Table<Platnosc>(session);
        }
        public static KasaModule GetInstance(Session session) => session.Get(() => new KasaModule(session));
        public SposobZaplatyTable SposobyZaplaty { get; }
        public Table<Platnosc> Platnosci { get; }
    }

    public static class StaticsKasaModule
    {
        public static KasaModule GetKasa(Session session) => KasaModule.GetInstance(session);
    }
}
