/*
 * Tests CPhiDaThu against a live PostgreSQL database. Each test seeds rows in current.congno,
 * thuchi and chidinhcls through ExecuteSQL, calls a check or a transfer, and reads the results
 * back as text through GetString, often as psno || '/' || thu. Every test uses its own patient
 * code (DT01 to DT09), and every read filters on that code. SeedPhieuThu and AssertDaChuyenVao
 * share the 500000 and 150000 figures, so a change to one needs the same change to the other.
 */
using System;
using System.IO;
using DLLFees;
using OTH.Common;
using Xunit;
using static OTH.ClsPostgres.CmdPgSQL;

namespace DLLFees.Tests
{
    public class CPhiDaThuTests
    {
        /// <summary>
        /// Lượt khám có công nợ 500000 và hai phiếu thu CLS đã thu: :mabnA (100000) và :mabnB (50000)
        /// </summary>
        private static void SeedPhieuThu(string pMaBN, string pMaKB)
        {
            // The placeholders :mabn and :makb are filled at the end by replacePgPara with quoted
            // literals. For pMaBN "DT01", :mabn || 'A' becomes 'DT01' || 'A', so the receipt codes
            // come out as DT01A and DT01B.
            string cmd = "";
            // The visit's debt starts at 500000 charged and 500000 paid. The two receipts below
            // add up to 150000, the amount AssertDaChuyenVao expects to move.
            cmd += " INSERT INTO current.congno (mabn, makb, maba, psno, thu) VALUES (:mabn, :makb, '', 500000, 500000); ";
            cmd += " INSERT INTO current.thuchi (soct, mabn, makb, loai, loaibldv, thucthu, thucthuct, chuyenptluu) VALUES ";
            cmd += "     (:mabn || 'A', :mabn, :makb, 'pt', 0, 100000, 100000, ''), (:mabn || 'B', :mabn, :makb, 'pt', 0, 50000, 50000, ''); ";
            cmd += " INSERT INTO current.chidinhcls (mabn, makb, maba, macls, dathu, soctvp) VALUES ";
            // dathu = 1 marks each order as paid. soctvp points each order at receipt A or receipt
            // B, so there is one order per receipt.
            cmd += "     (:mabn, :makb, '', :mabn || 'X1', 1, :mabn || 'A'), (:mabn, :makb, '', :mabn || 'X2', 1, :mabn || 'B'); ";
            ExecuteSQL(cmd.replacePgPara("mabn", pMaBN.toPgVAR()).replacePgPara("makb", pMaKB.toPgVAR()));
        }

        /// <summary>
        /// Only :mabn is replaced here. Any other value must already be concatenated into the SQL
        /// text as a literal.
        /// </summary>
        private static string Get(string pSQL, string pMaBN)
        {
            return GetString(pSQL.replacePgPara("mabn", pMaBN.toPgVAR()));
        }

        /// <summary>
        /// Expected state after both receipts move: the receipts carry the record code in makb,
        /// noitru 1 and the old visit code in chuyenptluu, and both orders carry the record code.
        /// The record's debt holds 150000/150000, the visit's debt holds 500000 - 150000 = 350000
        /// on each side, and one log row names the patient.
        /// </summary>
        private static void AssertDaChuyenVao(string pMaBN, string pMaKB, string pMaBA)
        {
            Assert.Equal("2", Get("SELECT count(*) FROM current.thuchi WHERE mabn = :mabn AND makb = '" + pMaBA + "' AND noitru = 1 AND chuyenptluu = '" + pMaKB + "'", pMaBN));
            Assert.Equal("2", Get("SELECT count(*) FROM current.chidinhcls WHERE mabn = :mabn AND maba = '" + pMaBA + "' AND noitru = 1", pMaBN));
            Assert.Equal("150000/150000", Get("SELECT psno || '/' || thu FROM current.congno WHERE mabn = :mabn AND maba = '" + pMaBA + "'", pMaBN));
            Assert.Equal("350000/350000", Get("SELECT psno || '/' || thu FROM current.congno WHERE mabn = :mabn AND makb = '" + pMaKB + "'", pMaBN));
            Assert.Equal("1", Get("SELECT count(*) FROM current.nhatky WHERE noidung LIKE '%' || :mabn || '%'", pMaBN));
        }

        [Fact]
        public void KiemTraChuyenVao_PaidClsReceipt_TamUngBlocksOnlyKiemTraChuyenVao()
        {
            SeedPhieuThu("DT01", "KB01");
            Assert.True(CPhiDaThu.KiemTraChuyenVao("DT01", "KB01", "BA01"));
            Assert.True(CPhiDaThu.KiemTraChuyenVaoFEES("DT01", "KB01", "BA01"));

            // The update filters on mabn only, which here hits the single congno row that
            // SeedPhieuThu made. It gives that visit an advance of 100000.
            ExecuteSQL("UPDATE current.congno SET tamung = 100000 WHERE mabn = 'DT01'");
            // With the advance present, only KiemTraChuyenVao refuses; the FEES check still
            // accepts the same data.
            Assert.False(CPhiDaThu.KiemTraChuyenVao("DT01", "KB01", "BA01"));
            Assert.True(CPhiDaThu.KiemTraChuyenVaoFEES("DT01", "KB01", "BA01"));
        }

        [Fact]
        public void ReceiptOfExaminationStaysOutpatient_InKiemTraChuyenVaoAndChuyenVao()
        {
            string cmd = "";
            cmd += " INSERT INTO current.thuchi (soct, mabn, makb, loai, loaibldv, thucthu, thucthuct) VALUES ('DT02A', 'DT02', 'KB02', 'pt', 0, 30000, 30000); ";
            cmd += " INSERT INTO current.chidinhcls (mabn, makb, macls, dathu, soctvp) VALUES ('DT02', 'KB02', 'DT02KB', 1, 'DT02A'); ";
            // The order's catalogue entry has kho 'KB', and neither check accepts the visit's
            // receipt. No congno row is seeded for this case.
            cmd += " INSERT INTO current.dmcls (macls, kho, sudung) VALUES ('DT02KB', 'KB', 1); ";
            ExecuteSQL(cmd);
            Assert.False(CPhiDaThu.KiemTraChuyenVao("DT02", "KB02", "BA02"));
            Assert.False(CPhiDaThu.KiemTraChuyenVaoFEES("DT02", "KB02", "BA02"));

            /* Với tham số cknoitru = 1, khám bệnh mang kho KB.CHUYENVAO: ChuyenVao lọc như KiemTraChuyenVao */
            cmd = "";
            cmd += " INSERT INTO current.thamso (ten, giatri) VALUES ('cknoitru', '1'); ";
            cmd += " INSERT INTO current.thuchi (soct, mabn, makb, loai, loaibldv, thucthu, thucthuct) VALUES ('DT09A', 'DT09', 'KB09', 'pt', 0, 30000, 30000); ";
            cmd += " INSERT INTO current.chidinhcls (mabn, makb, macls, dathu, soctvp) VALUES ('DT09', 'KB09', 'DT09KB', 1, 'DT09A'); ";
            cmd += " INSERT INTO current.dmcls (macls, kho, sudung) VALUES ('DT09KB', 'KB.CHUYENVAO', 1); ";
            ExecuteSQL(cmd);
            Assert.False(CPhiDaThu.KiemTraChuyenVao("DT09", "KB09", "BA09"));
            CPhiDaThu.ChuyenVao("DT09", "KB09", "BA09", "12", "2026", "thungan", "may1");
            // A count of 1 under makb KB09 with noitru 0 means ChuyenVao left the receipt as
            // outpatient.
            Assert.Equal("1", Get("SELECT count(*) FROM current.thuchi WHERE mabn = :mabn AND makb = 'KB09' AND noitru = 0", "DT09"));
        }

        [Fact]
        public void ChuyenVao_MovesTwoReceiptsIntoNewInpatientDebt()
        {
            SeedPhieuThu("DT03", "KB03");
            CPhiDaThu.ChuyenVao("DT03", "KB03", "BA03", "12", "2026", "thungan", "may1");
            AssertDaChuyenVao("DT03", "KB03", "BA03");
        }

        [Fact]
        public void ChuyenVao_IntoExistingDebtOfRecordPaidByStay_KeepsNoiTru0()
        {
            SeedPhieuThu("DT04", "KB04");
            // The record already has a debt row with psno 20000, and its bnnoitru row has bant 0.
            ExecuteSQL(" INSERT INTO current.congno (mabn, makb, maba, psno) VALUES ('DT04', '', 'BA04', 20000); "
                + " INSERT INTO current.bnnoitru (mabn, makb, maba, bant, namvien) VALUES ('DT04', 'KB04', 'BA04', 0, 1); ");
            CPhiDaThu.ChuyenVao("DT04", "KB04", "BA04", "12", "2026", "thungan", "may1");
            // Both receipts move to makb BA04 but stay at noitru 0. The existing debt row grows to
            // 20000 + 150000 = 170000 charged and 150000 paid.
            Assert.Equal("2", Get("SELECT count(*) FROM current.thuchi WHERE mabn = :mabn AND makb = 'BA04' AND noitru = 0", "DT04"));
            Assert.Equal("170000/150000", Get("SELECT psno || '/' || thu FROM current.congno WHERE mabn = :mabn AND maba = 'BA04'", "DT04"));
        }

        [Fact]
        public void ChuyenVao_WithOutpatientTamUng_WarnsAndChangesNothing()
        {
            SeedPhieuThu("DT05", "KB05");
            ExecuteSQL("UPDATE current.congno SET tamung = 100000 WHERE mabn = 'DT05'");
            // MsgBoxAdv.Warning writes to Console.Error, so the error stream is swapped for a
            // StringWriter to capture the text. The finally block restores it even if ChuyenVao
            // throws.
            var stderr = Console.Error;
            var warning = new StringWriter();
            Console.SetError(warning);
            try
            {
                CPhiDaThu.ChuyenVao("DT05", "KB05", "BA05", "12", "2026", "thungan", "may1");
            }
            finally
            {
                Console.SetError(stderr);
            }
            Assert.Contains("Không thể chuyển", warning.ToString());
            Assert.Equal("0", Get("SELECT count(*) FROM current.thuchi WHERE mabn = :mabn AND noitru = 1", "DT05"));
            // A count of 1 means no record debt row was added next to the visit's own row.
            Assert.Equal("1", Get("SELECT count(*) FROM current.congno WHERE mabn = :mabn", "DT05"));
        }

        [Fact]
        public void ChuyenVaoFEES_MovesReceipts_RefusedWhenOutpatientDebtHasChi()
        {
            SeedPhieuThu("DT06", "KB06");
            Assert.True(CPhiDaThu.ChuyenVaoFEES("DT06", "KB06", "BA06", "12", "2026", "thungan", "may1"));
            AssertDaChuyenVao("DT06", "KB06", "BA06");
            // The new record debt takes its month and year from the "12" and "2026" arguments.
            Assert.Equal("12/2026", Get("SELECT thangkt || '/' || namkt FROM current.congno WHERE mabn = :mabn AND maba = 'BA06'", "DT06"));

            SeedPhieuThu("DT07", "KB07");
            // A non-zero chi on the visit's debt makes ChuyenVaoFEES return false and move no
            // receipt.
            ExecuteSQL("UPDATE current.congno SET chi = 10000 WHERE mabn = 'DT07'");
            Assert.False(CPhiDaThu.ChuyenVaoFEES("DT07", "KB07", "BA07", "12", "2026", "thungan", "may1"));
            Assert.Equal("0", Get("SELECT count(*) FROM current.thuchi WHERE mabn = :mabn AND noitru = 1", "DT07"));
        }

        [Fact]
        public void ChuyenRa_AfterChuyenVao_PutsReceiptsAndDebtBack()
        {
            SeedPhieuThu("DT08", "KB08");
            CPhiDaThu.ChuyenVao("DT08", "KB08", "BA08", "12", "2026", "thungan", "may1");
            CPhiDaThu.ChuyenRa("DT08", "KB08", "BA08", "12", "2026", "thungan", "may1");
            // After the round trip, the receipts are back under KB08 with noitru 0 and an empty
            // chuyenptluu, and the orders no longer carry the record code. The visit debt is back
            // to 500000/500000, the record's debt row remains at 0/0, and there is one log row per
            // transfer.
            Assert.Equal("2", Get("SELECT count(*) FROM current.thuchi WHERE mabn = :mabn AND makb = 'KB08' AND noitru = 0 AND chuyenptluu = ''", "DT08"));
            Assert.Equal("2", Get("SELECT count(*) FROM current.chidinhcls WHERE mabn = :mabn AND maba = '' AND noitru = 0", "DT08"));
            Assert.Equal("500000/500000", Get("SELECT psno || '/' || thu FROM current.congno WHERE mabn = :mabn AND makb = 'KB08'", "DT08"));
            Assert.Equal("0/0", Get("SELECT psno || '/' || thu FROM current.congno WHERE mabn = :mabn AND maba = 'BA08'", "DT08"));
            Assert.Equal("2", Get("SELECT count(*) FROM current.nhatky WHERE noidung LIKE '%' || :mabn || '%'", "DT08"));
        }
    }
}
