/*
 * Builds and runs PostgreSQL batches that move a patient's negative balance from the outpatient
 * rows of current.congno, keyed by mabn and makb, to an inpatient row keyed by mabn and maba, and
 * that undo the move. xSQLChuyenVao and xSQLChuyenRa only read balances and return the write batch
 * as text, or an empty string when nothing should change. ChuyenVao and ChuyenRa execute that
 * text, returning 2 for an empty batch and 1 after it runs. The forward move keeps copies of the
 * outpatient rows with xoa = 1, and the reverse move deletes the live rows and reactivates those
 * copies, so it relies on what the forward move left. Both write batches end with a journal row in
 * current.nhatky.
 */
using System;
using System.Text;
using System.Data;
using OTH;
using OTH.Common;
using OTH.Data;
using OTH.ClsPostgres;
using System.Diagnostics;

namespace DLLFees
{
    public class ChuyenCPhiTamUng
    {
        /// <summary>
        /// Reads the outpatient sum nock + miengiam + thatthu over live (xoa 0) rows for mabn and
        /// makb; only a negative sum yields a batch. Example: a sum of -500000 gives the inpatient
        /// row nock -500000 and tamung and tungoaitru 500000. It also raises the nock of each live
        /// outpatient row by 500000, so a single row's sum becomes 0, and lowers its tamung by
        /// 500000.
        /// </summary>
        public static string xSQLChuyenVao(string pMaBN, string pMaKB, string pMaBA, string pTaiKhoan, string pTenMay, string pThangKT, string pNamKT)
        {
            string strSQL = "";
            strSQL += " SELECT coalesce(nock,0)+coalesce(miengiam,0)+coalesce(thatthu,0) ";
            strSQL += " FROM current.congno ";
            strSQL += " WHERE mabn = :mabn ";
            strSQL += "   AND makb = :makb ";
            strSQL += "   AND COALESCE(xoa,0) = 0 ";
            strSQL += ";";
            strSQL = strSQL.replacePgPara("mabn", pMaBN.toPgVAR());
            strSQL = strSQL.replacePgPara("makb", pMaKB.toPgVAR());
            decimal pDecTongTien = CmdPgSQL.GetString(strSQL).toDecimal();

            string strHoTen = "";
            strHoTen += " SELECT holot ||' '|| ten ";
            strHoTen += " FROM current.dmbenhnhan ";
            strHoTen += " WHERE mabn = :mabn ";
            strHoTen = strHoTen.replacePgPara("mabn", pMaBN.toPgVAR());
            // The name is used only in the journal text.
            string pHoTen = CmdPgSQL.GetString(strHoTen);

            // A zero or positive sum means there is nothing to carry over. The method then falls
            // through to return an empty string, which ChuyenVao maps to 2.
            if (pDecTongTien < 0)
            {
                try
                {
                    string strSQL0 = "";

                    // This is the default statement. It creates the inpatient row for maba with
                    // makb NULL, nock set to the negative amount, and tamung and tungoaitru both
                    // set to its absolute value, stamped with the given accounting month and year.
                    strSQL0 += " INSERT INTO current.congno ";
                    strSQL0 += "   (mabn,makb,maba,nodk,psno,thu,chi,nock,xoa,ngayxoa,thangkt,namkt,miengiam,tamung,thatthu,tungoaitru)  ";
                    strSQL0 += " VALUES ( ";
                    strSQL0 += "     :mabn, ";
                    strSQL0 += "     NULL, ";
                    strSQL0 += "     :maba, ";
                    strSQL0 += "     0, ";
                    strSQL0 += "     0, ";
                    strSQL0 += "     0, ";
                    strSQL0 += "     0, ";
                    strSQL0 += "     :nock, ";
                    strSQL0 += "     0, ";
                    strSQL0 += "     NULL, ";
                    strSQL0 += "     :thangkt, ";
                    strSQL0 += "     :namkt, ";
                    strSQL0 += "     0, ";
                    strSQL0 += "     :tamung, ";
                    strSQL0 += "     0, ";
                    strSQL0 += "     :tamung ";
                    strSQL0 += "   );";
                    strSQL0 += ";";
                    // The existence check filters on mabn and maba with no xoa condition, so a row
                    // in any xoa state turns the insert into an update.
                    string strExists = "SELECT maba FROM current.congno WHERE mabn = :mabn AND maba = :maba;";
                    strExists = strExists.replacePgPara("mabn", pMaBN.toPgVAR());
                    strExists = strExists.replacePgPara("maba", pMaBA.toPgVAR());
                    string pIsExists = CmdPgSQL.GetString(strExists);
                    // When the inpatient row already exists, the insert text is discarded and the
                    // amounts are added to that row, so repeated transfers accumulate instead of
                    // creating a second row for the key.
                    if (pIsExists != "")
                    {
                        strSQL0 = "";
                        strSQL0 += " UPDATE current.congno SET ";
                        strSQL0 += "           nock = nock + :nock, ";
                        strSQL0 += "           tamung = tamung + :tamung, ";
                        strSQL0 += "            tungoaitru = tungoaitru + :tamung ";
                        strSQL0 += " WHERE mabn = :mabn AND maba = :maba; ";
                        strSQL0 += ";";
                    }

                    // The placeholders of this first part are filled before the outpatient
                    // statements are appended. nock takes the signed total and tamung takes its
                    // negation.
                    strSQL0 = strSQL0.replacePgPara("mabn", pMaBN.toPgVAR());
                    strSQL0 = strSQL0.replacePgPara("maba", pMaBA.toPgVAR());
                    strSQL0 = strSQL0.replacePgPara("nock", pDecTongTien);
                    strSQL0 = strSQL0.replacePgPara("tamung", pDecTongTien * -1);
                    strSQL0 = strSQL0.replacePgPara("thangkt", pThangKT.toPgVAR());
                    strSQL0 = strSQL0.replacePgPara("namkt", pNamKT.toPgVAR());


                    // Every outpatient row for mabn and makb is re-inserted as a copy with xoa =
                    // 1, the current time as ngayxoa and mabant set to maba. This must run before
                    // the UPDATE below so the copies keep the values from before the transfer,
                    // which xSQLChuyenRa later restores.
                    strSQL0 += " INSERT INTO current.congno ";
                    strSQL0 += "   (mabn,makb,maba,nodk,psno,thu,chi,nock,xoa,ngayxoa,thangkt,namkt,miengiam,tamung,thatthu,tungoaitru,mabant)  ";
                    strSQL0 += " SELECT mabn, makb,maba,nodk,psno,thu,chi,nock,1,current_timestamp,thangkt,namkt,miengiam,tamung,thatthu,tungoaitru,:maba ";
                    strSQL0 += " FROM current.congno ";
                    strSQL0 += " WHERE mabn = :mabn ";
                    strSQL0 += "   AND makb = :makb; ";
                    // With :nock negative, nock - :nock raises outpatient nock by the amount and
                    // tamung + :nock lowers tamung by it. Only live rows change, so the copies
                    // just inserted keep their old values.
                    strSQL0 += " UPDATE current.congno SET nock = nock - :nock, tamung = tamung+:nock ";
                    strSQL0 += " WHERE mabn = :mabn ";
                    strSQL0 += "   AND makb = :makb ";
                    strSQL0 += "   AND COALESCE(xoa,0) = 0 ";
                    strSQL0 += ";";

                    // In this second fill pass nock again takes the signed total, and both
                    // formulas above depend on that sign.
                    strSQL0 = strSQL0.replacePgPara("mabn", pMaBN.toPgVAR());
                    strSQL0 = strSQL0.replacePgPara("makb", pMaKB.toPgVAR());
                    strSQL0 = strSQL0.replacePgPara("nock", pDecTongTien);
                    strSQL0 = strSQL0.replacePgPara("maba", pMaBA.toPgVAR());

                    // The journal entry goes to module '4'. Its text names the direction, the
                    // patient, both keys and the amount, which is formatted with the current
                    // culture's group separators and keeps its minus sign.
                    strSQL0 += " insert into current.nhatky(taikhoan,ngaygio,tenmay,tacvu,module,noidung) ";
                    strSQL0 += " values (:taikhoan,current_timestamp,:tenmay,:tacvu,'4',:noidung) ";

                    strSQL0 = strSQL0.replacePgPara("taikhoan", pTaiKhoan.toPgVAR());
                    strSQL0 = strSQL0.replacePgPara("tenmay", pTenMay.toPgVAR());
                    strSQL0 = strSQL0.replacePgPara("tacvu", "Chuyển tạm ứng".toPgVAR());
                    strSQL0 = strSQL0.replacePgPara("noidung", ("Ngoại trú -> Nội trú. Họ tên: " + pHoTen + ". Mã KB: " + pMaKB + ". Mã BA: " + pMaBA + ". Tổng tiền: " + String.Format("{0:0,0}", pDecTongTien)).toPgVAR());
                    return strSQL0;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            return "";
        }
        /// <summary>
        /// Returns 2 when xSQLChuyenVao built no batch, meaning the outpatient sum was not
        /// negative. Returns 1 after the whole multi-statement text has been sent in one ExecuteSQL
        /// call. Failures are rethrown, wrapped with this method's frame.
        /// </summary>
        public static int ChuyenVao(string pMaBN, string pMaKB, string pMaBA, string pTaiKhoan, string pTenMay, string pThangKT, string pNamKT)
        {
            string strSQL = xSQLChuyenVao(pMaBN, pMaKB, pMaBA, pTaiKhoan, pTenMay, pThangKT, pNamKT);

            if (strSQL.IsEmpty()) return 2;
            try
            {
                CmdPgSQL.ExecuteSQL(strSQL);
                return 1;
            }
            catch (Exception ex)
            {
                throw ex.newException(new StackFrame().GetMethod());
            }
        }
        /// <summary>
        /// Checks the inpatient row for mabn and maba: nock + tungoaitru is 0 right after a forward
        /// move, because that move sets nock to -x and tungoaitru to x. Example: nock -500000 and
        /// tungoaitru 500000 give 0, so the undo can proceed. A charge that changed nock leaves a
        /// non-zero sum, and the method then returns an empty string.
        /// </summary>
        public static string xSQLChuyenRa(string pMaBN, string pMaKB, string pMaBA, string pTaiKhoan, string pTenMay, string pThangKT, string pNamKT)
        {
            string strSQL = "";
            strSQL += " SELECT COALESCE(nock,0) + COALESCE(tungoaitru,0) ";
            strSQL += " FROM current.congno ";
            strSQL += " WHERE mabn = :mabn ";
            strSQL += "   AND maba = :maba ";
            strSQL += "   AND COALESCE(xoa,0) = 0 ";
            strSQL = strSQL.replacePgPara("mabn", pMaBN.toPgVAR());
            strSQL = strSQL.replacePgPara("maba", pMaBA.toPgVAR());

            string strSQL0 = "";
            strSQL0 += " SELECT    COALESCE(tungoaitru,0) as tungoaitru ";
            strSQL0 += " FROM      current.congno ";
            strSQL0 += " WHERE     mabn = :mabn ";
            strSQL0 += "   AND     maba = :maba ";
            strSQL0 += "   AND     COALESCE(xoa,0) = 0 ";
            strSQL0 = strSQL0.replacePgPara("mabn", pMaBN.toPgVAR());
            strSQL0 = strSQL0.replacePgPara("maba", pMaBA.toPgVAR());

            decimal pDecTongTien = CmdPgSQL.GetString(strSQL).toDecimal();
            decimal pDecTamUng = CmdPgSQL.GetString(strSQL0).toDecimal();


            string strHoTen = " SELECT holot ||' '|| ten ";
            strHoTen += " FROM current.dmbenhnhan ";
            strHoTen += " WHERE mabn = :mabn ";
            strHoTen = strHoTen.replacePgPara("mabn", pMaBN.toPgVAR());
            string pHoTen = CmdPgSQL.GetString(strHoTen);

            string strSQL1 = "";
            // The undo needs both a zero sum and a positive carried amount. In every other
            // combination strSQL1 stays empty, so both later returns give an empty string.
            if (pDecTongTien == 0 && pDecTamUng > 0)
            {
                try
                {
                    strSQL1 += ";";
                    // Removes the live inpatient row that the forward move created or added to.
                    strSQL1 += " DELETE FROM current.congno ";
                    strSQL1 += " WHERE mabn = :mabn ";
                    strSQL1 += "   AND maba = :maba ";
                    strSQL1 += "   AND COALESCE(xoa,0) = 0 ";
                    strSQL1 += ";";
                    strSQL1 = strSQL1.replacePgPara("mabn", pMaBN.toPgVAR());
                    strSQL1 = strSQL1.replacePgPara("maba", pMaBA.toPgVAR());

                    strSQL1 += ";";
                    // Removes the live outpatient rows, which hold the adjusted amounts.
                    strSQL1 += " DELETE FROM current.congno ";
                    strSQL1 += " WHERE mabn = :mabn ";
                    strSQL1 += "   AND makb = :makb ";
                    strSQL1 += "   AND COALESCE(xoa,0) = 0 ";
                    strSQL1 += ";";
                    strSQL1 = strSQL1.replacePgPara("mabn", pMaBN.toPgVAR());
                    strSQL1 = strSQL1.replacePgPara("makb", pMaKB.toPgVAR());

                    strSQL1 += ";";
                    // Reactivates every copy for mabn and makb that has xoa = 1, bringing back the
                    // values from before the transfer. This must come after the delete above, or
                    // the restored rows would be deleted as well.
                    strSQL1 += "UPDATE current.congno SET xoa = 0, ngayxoa = null ";
                    strSQL1 += " WHERE mabn = :mabn ";
                    strSQL1 += "   AND makb = :makb ";
                    strSQL1 += "   AND COALESCE(xoa,0) = 1 ";
                    strSQL1 = strSQL1.replacePgPara("mabn", pMaBN.toPgVAR());
                    strSQL1 = strSQL1.replacePgPara("makb", pMaKB.toPgVAR());

                    strSQL1 += ";";
                    strSQL1 += " insert into current.nhatky(taikhoan,ngaygio,tenmay,tacvu,module,noidung) ";
                    strSQL1 += " values (:taikhoan,current_timestamp,:tenmay,:tacvu,'4',:noidung) ";

                    strSQL1 = strSQL1.replacePgPara("taikhoan", pTaiKhoan.toPgVAR());
                    strSQL1 = strSQL1.replacePgPara("tenmay", pTenMay.toPgVAR());
                    strSQL1 = strSQL1.replacePgPara("tacvu", "Chuyển tạm ứng".toPgVAR());
                    // Unlike the forward entry, this journal text carries no amount.
                    strSQL1 = strSQL1.replacePgPara("noidung", ("Nội trú -> Ngoại trú. Họ tên: " + pHoTen + ". Mã KB: " + pMaKB + ". Mã BA: " + pMaBA).toPgVAR());
                    return strSQL1;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            else
                if (pDecTamUng > 0)
                {
                    return "";
                }
            return strSQL1;
        }

        /// <summary>
        /// Follows the same 2/1 contract as ChuyenVao. Here 2 also covers an inpatient row whose
        /// balance has changed or that holds no carried amount, and the wrapped exception carries
        /// every argument.
        /// </summary>
        public static int ChuyenRa(string pMaBN, string pMaKB, string pMaBA, string pTaiKhoan, string pTenMay, string pThangKT, string pNamKT)
        {
            try
            {
                string strSQL1 = xSQLChuyenRa(pMaBN, pMaKB, pMaBA, pTaiKhoan, pTenMay, pThangKT, pNamKT);
                if (strSQL1.IsEmpty()) return 2;

                CmdPgSQL.ExecuteSQL(strSQL1);
                return 1;
            }
            catch (Exception ex)
            {
                throw ex.newException(new StackFrame().GetMethod(), pMaBN, pMaKB, pMaBA, pTaiKhoan, pTenMay, pThangKT, pNamKT);
            }
        }

        /// <summary>
        /// A read-only check built on the same two queries as xSQLChuyenRa. It is looser than the
        /// undo itself: with tungoaitru 0 it answers true, yet xSQLChuyenRa then builds no batch
        /// and ChuyenRa returns 2.
        /// </summary>
        public static bool KiemTraChuyenRa(string pMaBN, string pMaKB, string pMaBA, string pTaiKhoan, string pTenMay, string pThangKT, string pNamKT)
        {
            string strSQL = "";
            strSQL += " SELECT COALESCE(nock,0) + COALESCE(tungoaitru,0) ";
            strSQL += " FROM current.congno ";
            strSQL += " WHERE mabn = :mabn ";
            strSQL += "   AND maba = :maba ";
            strSQL += "   AND COALESCE(xoa,0) = 0 ";
            strSQL += ";";
            strSQL = strSQL.replacePgPara("mabn", pMaBN.toPgVAR());
            strSQL = strSQL.replacePgPara("maba", pMaBA.toPgVAR());

            string strSQL0 = "";
            strSQL0 += " SELECT    COALESCE(tungoaitru,0) as tungoaitru ";
            strSQL0 += " FROM      current.congno ";
            strSQL0 += " WHERE     mabn = :mabn ";
            strSQL0 += "   AND     maba = :maba ";
            strSQL0 += "   AND     COALESCE(xoa,0) = 0 ";
            strSQL0 += ";";
            strSQL0 = strSQL0.replacePgPara("mabn", pMaBN.toPgVAR());
            strSQL0 = strSQL0.replacePgPara("maba", pMaBA.toPgVAR());

            decimal pDecTongTien = CmdPgSQL.GetString(strSQL).toDecimal();//CPhi
            decimal pDecTamUng = CmdPgSQL.GetString(strSQL0).toDecimal();

            //VD: Tạm ứng = 0 -> Vẫn có thể chuyển ra
            if (pDecTamUng == 0) return true;
            else
            {
                // When a carried amount is present, moving back is allowed only when nock exactly
                // cancels it, for example nock -500000 against tungoaitru 500000.
                if (pDecTongTien == 0) return true;
                else return false;
            }
        }
        //VD: Trong trường hợp KPDK là K95-95 -> K53-00 -> k_maicd
        public static bool checkCoThayDoiDienBienBA(string pMaBN, string pMaKB, string pMaBA)
        {
            // Looks up maicd of the inpatient record matching all three keys. The result is false
            // when GetString returns an empty string and true for any other text.
            string strSQL = "SELECT maicd FROM current.bnnoitru WHERE mabn = :mabn AND makb = :makb AND maba = :maba;";
            strSQL = strSQL.replacePgPara("mabn", pMaBN.toPgVAR());
            strSQL = strSQL.replacePgPara("makb", pMaKB.toPgVAR());
            strSQL = strSQL.replacePgPara("maba", pMaBA.toPgVAR());
            if (CmdPgSQL.GetString(strSQL) == "")
                return false;
            return true;
        }
    }
}
