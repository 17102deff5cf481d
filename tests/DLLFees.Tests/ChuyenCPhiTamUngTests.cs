/*
 * Tests ChuyenCPhiTamUng on moving an unused advance from a visit's congno row to an inpatient
 * record's row and back. Each test seeds a patient and a visit debt, calls the transfer, and reads
 * the record's live row (xoa = 0) as nock/tamung/tungoaitru text. The tests expect ChuyenVao and
 * ChuyenRa to return 1 when money moved and 2 when nothing did.
 */
using DLLFees;
using Xunit;
using static OTH.ClsPostgres.CmdPgSQL;

namespace DLLFees.Tests
{
    public class ChuyenCPhiTamUngTests
    {
        /// <summary>
        /// Lượt khám đã tạm ứng 200000, chưa dùng: nock -200000
        /// </summary>
        private static void SeedTamUng(string pMaBN, string pMaKB)
        {
            // The advance is seeded as tamung 200000, with nock set to its negative, -200000. The
            // name row feeds the log text that is checked later.
            ExecuteSQL(" INSERT INTO current.dmbenhnhan (mabn, holot, ten) VALUES ('" + pMaBN + "', 'Nguyễn Văn', 'An'); "
                + " INSERT INTO current.congno (mabn, makb, tamung, nock) VALUES ('" + pMaBN + "', '" + pMaKB + "', 200000, -200000); ");
        }

        private static string CongNoBA(string pMaBN, string pMaBA)
        {
            return GetString("SELECT nock || '/' || tamung || '/' || tungoaitru FROM current.congno WHERE mabn = '" + pMaBN + "' AND maba = '" + pMaBA + "' AND xoa = 0");
        }

        [Fact]
        public void ChuyenVao_MovesBalanceAndArchivesVisitDebt_ThenNothingLeft()
        {
            SeedTamUng("TU01", "KB01");
            Assert.Equal(1, ChuyenCPhiTamUng.ChuyenVao("TU01", "KB01", "BA01", "thungan", "may1", "12", "2026"));
            Assert.Equal("-200000/200000/200000", CongNoBA("TU01", "BA01"));
            Assert.Equal("0/0", GetString("SELECT nock || '/' || tamung FROM current.congno WHERE mabn = 'TU01' AND makb = 'KB01' AND xoa = 0"));
            // After the move, the visit keeps a live row at 0/0. It also gains an archived copy
            // (xoa 1) holding the moved -200000 and the record code in mabant.
            Assert.Equal("-200000/BA01", GetString("SELECT nock || '/' || mabant FROM current.congno WHERE mabn = 'TU01' AND makb = 'KB01' AND xoa = 1"));
            Assert.Equal("1", GetString("SELECT count(*) FROM current.nhatky WHERE noidung LIKE '%Nguyễn Văn An. Mã KB: KB01%'"));

            // A second call finds no advance left on the visit and returns 2.
            Assert.Equal(2, ChuyenCPhiTamUng.ChuyenVao("TU01", "KB01", "BA01", "thungan", "may1", "12", "2026"));

            ExecuteSQL("UPDATE current.congno SET tamung = 100000, nock = -100000 WHERE mabn = 'TU01' AND makb = 'KB01' AND xoa = 0");
            Assert.Equal(1, ChuyenCPhiTamUng.ChuyenVao("TU01", "KB01", "BA01", "thungan", "may1", "12", "2026"));
            // A new 100000 advance moves on top of the first: nock becomes -200000 - 100000 =
            // -300000, and tamung and tungoaitru become 300000.
            Assert.Equal("-300000/300000/300000", CongNoBA("TU01", "BA01"));
        }

        [Fact]
        public void ChuyenRa_AfterChuyenVao_RestoresVisitDebt()
        {
            SeedTamUng("TU02", "KB02");
            ChuyenCPhiTamUng.ChuyenVao("TU02", "KB02", "BA02", "thungan", "may1", "12", "2026");
            Assert.True(ChuyenCPhiTamUng.KiemTraChuyenRa("TU02", "KB02", "BA02", "thungan", "may1", "12", "2026"));
            Assert.Equal(1, ChuyenCPhiTamUng.ChuyenRa("TU02", "KB02", "BA02", "thungan", "may1", "12", "2026"));
            // One row is left, live, with nock -200000, which means the visit's debt is restored.
            Assert.Equal("1/-200000/0", GetString("SELECT count(*) || '/' || min(nock) || '/' || max(xoa) FROM current.congno WHERE mabn = 'TU02'"));
            Assert.Equal("2", GetString("SELECT count(*) FROM current.nhatky WHERE noidung LIKE '%Mã KB: KB02. Mã BA: BA02%'"));
        }

        [Fact]
        public void KiemTraChuyenRa_TrueWithoutTamUng_FalseOnceRecordHasCharges()
        {
            // With no rows at all, the check passes.
            Assert.True(ChuyenCPhiTamUng.KiemTraChuyenRa("TU03", "KB03", "BA03", "thungan", "may1", "12", "2026"));

            SeedTamUng("TU04", "KB04");
            ChuyenCPhiTamUng.ChuyenVao("TU04", "KB04", "BA04", "thungan", "may1", "12", "2026");
            // Charges of 50000 on the record raise nock from -200000 to -150000. The check then
            // fails, and ChuyenRa returns 2 and leaves the row as it was.
            ExecuteSQL("UPDATE current.congno SET psno = 50000, nock = nock + 50000 WHERE mabn = 'TU04' AND maba = 'BA04'");
            Assert.False(ChuyenCPhiTamUng.KiemTraChuyenRa("TU04", "KB04", "BA04", "thungan", "may1", "12", "2026"));
            Assert.Equal(2, ChuyenCPhiTamUng.ChuyenRa("TU04", "KB04", "BA04", "thungan", "may1", "12", "2026"));
            Assert.Equal("-150000/200000/200000", CongNoBA("TU04", "BA04"));
        }

        [Fact]
        public void checkCoThayDoiDienBienBA_TrueOnlyWithDiagnosis()
        {
            // One record has a diagnosis code and the other has NULL; only the first should report
            // a change.
            ExecuteSQL("INSERT INTO current.bnnoitru (mabn, makb, maba, maicd) VALUES ('TU05', 'KB05', 'BA05', 'K53'), ('TU05', 'KB06', 'BA06', NULL)");
            Assert.True(ChuyenCPhiTamUng.checkCoThayDoiDienBienBA("TU05", "KB05", "BA05"));
            Assert.False(ChuyenCPhiTamUng.checkCoThayDoiDienBienBA("TU05", "KB06", "BA06"));
        }
    }
}
