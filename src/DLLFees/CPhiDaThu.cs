/*
 * Moves paid receipts (thuchi rows with loai 'pt' or 'ttu' and loaibldv 0, 1 or 5), together with
 * the paid chidinhcls rows they cover, from a makb to a maba and back, and keeps the congno rows
 * of both sides in step. ChuyenVao and ChuyenVaoFEES rerun the same joined query as their KiemTra
 * checks. From it they build a Hashtable of candidate receipts keyed soct_loaibldv, whose values
 * collect the covered macls codes, and they drop receipts blocked by a dmcls kho rule or by a
 * pshdxn reference. For each surviving receipt they append thuchi and chidinhcls updates and add
 * its thucthu and thucthuct to running totals, then append the child-row sync from
 * XSQL_Update_CLS_CON, the congno transfer and an nhatky row, and send the text in one ExecuteSQL
 * call. ChuyenRa finds moved receipts through chuyenptluu and reverses the same steps. Apart from
 * the cached cknoitru parameter, all state lives in the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Diagnostics;
using System.Collections;
using OTH;
using OTH.ClsPostgres;
using OTH.Common;
using MessageBoxAdv;

namespace DLLFees
{
    public class CPhiDaThu
    {
        /// <summary>
        /// Cache for the cknoitru system parameter; the empty string doubles as the not-loaded-yet
        /// marker.
        /// </summary>
        private static string _CKNoiTru = "";

        /// <summary>
        /// Loads the parameter on first read and reuses it afterwards. If the lookup itself returns
        /// an empty string the cache stays empty, so the next read queries again. The value "1"
        /// makes KiemTraChuyenVao and ChuyenVao treat kho "KB.CHUYENVAO" as the blocking kho
        /// instead of "KB".
        /// </summary>
        private static string CKNoiTru
        {
            get
            {
                if (_CKNoiTru == "") _CKNoiTru = OTH.Adapter.HOSSytem.GetThamSo("cknoitru");
                return _CKNoiTru;
            }
        }

        /// <summary>
        /// Cập nhật lại phần CLS con theo CLS cha của BN
        /// </summary>
        private static string XSQL_Update_CLS_CON(String pMaBN, String pMaKB)
        {
            // Only builds the SQL text. Callers append it after their own chidinhcls updates, so
            // the parent rows already carry the new maba and noitru when it runs. The leading and
            // trailing semicolons keep it a separate statement wherever it is spliced in.
            String stl = ";";
            stl += " UPDATE    current.chidinhcls AS cd ";
            stl += " SET       maba = clscon.maba, noitru = clscon.noitru ";
            stl += " FROM ( ";
            // clscon lists, for every parent chidinhcls row of this mabn and makb that has xoa 0,
            // the macls of each child code (a dmcls row with sudung 1 and kho 'XN' whose macha is
            // the parent's macls). Each child code is paired with the parent's maba, noitru, dath,
            // mabn and makb.
            stl += "       SELECT DISTINCT cd2.maba, cd2.noitru, dm2.macls, cd2.dath, cd2.mabn, cd2.makb ";
            stl += "       FROM      current.chidinhcls as cd2, current.dmcls as dm2 ";
            stl += "       WHERE     cd2.macls = dm2.macha and dm2.sudung = 1 and cd2.xoa = 0 AND dm2.kho = 'XN' ";
            stl += "           AND   cd2.mabn = " + pMaBN.toPgVAR() + " AND cd2.makb = " + pMaKB.toPgVAR() + " ";
            stl += "       ) as clscon ";
            // Children are matched by child macls plus the parent's dath, mabn and makb, so
            // children of a parent ordered on another dath are not touched. Example: parent macls
            // P with maba 'BA1', noitru 1, dath 2, and a dmcls row with macls C and macha P. A
            // chidinhcls row C with dath 2 then takes maba 'BA1' and noitru 1.
            stl += " WHERE     cd.macls = clscon.macls AND cd.dath = clscon.dath AND cd.mabn = clscon.mabn AND cd.makb = clscon.makb  ";
            // Only children that are unpaid, carry no soctvp or soctvphd, and have dongia, giabh
            // and thanhtien summing to zero are synced. Rows with their own receipt or price keep
            // their maba and noitru.
            stl += "   AND     cd.dathu = 0 AND COALESCE(cd.soctvp,'') || COALESCE(cd.soctvphd,'') = '' AND cd.dongia + cd.giabh + cd.thanhtien = 0 ";
            stl += "   AND     cd.mabn = " + pMaBN.toPgVAR() + " AND cd.makb = " + pMaKB.toPgVAR() + "; ";
            stl += ";";
            return stl;
        }

        private static void HashTableAddKey(Hashtable ht, Object key)
        {
            if (ht == null) ht = new Hashtable();
            // DBNull and null both give an empty key string, so columns that came back NULL from
            // the LEFT JOINs are never stored.
            string k = key?.ToString() ?? "";
            // New keys get an empty string value. The candidate tables later append macls text to
            // it with +=, which on an object and a string concatenates. An existing key is left as
            // it is, so text already gathered under it survives a second add.
            if (k != "" && !ht.ContainsKey(key))
                ht.Add(key, "");
        }

        /// <summary>
        /// Returns true when congno has a row for this mabn and maba; the query does not filter on
        /// xoa. ChuyenVao and ChuyenVaoFEES use it to choose between updating that row and
        /// inserting a new one. Exceptions are rethrown through newException with this method's
        /// frame attached.
        /// </summary>
        private static bool ExistsCongNoNoi(String pMaBN, String pMaBA)
        {
            try
            {
                var xSQL = "select maba from current.congno where mabn = " + pMaBN.toPgVAR() + " and maba = " + pMaBA.toPgVAR() + "";
                return !CmdPgSQL.GetString(xSQL).IsEmpty();
            }
            catch (Exception ex)
            {
                throw ex.newException(new StackTrace().GetFrame(0).GetMethod());
            }
        }

        /// <summary>
        /// Kiểm tra xem có phát sinh công nợ tiền tạm ứng, miễn giảm, thất thu hay không?
        /// true - có phát sinh || false - không phát sinh
        /// </summary>
        private static bool PhatSinh_TU_MG_TT_Ngoai(String pMaBN, String pMaKB)
        {
            // Sums the four congno columns of the row for this mabn and makb, counting NULL as
            // zero.
            String cmd = "select coalesce(tamung,0) + coalesce(chi,0) + coalesce(miengiam,0) + coalesce(thatthu,0) from current.congno where mabn = " + pMaBN.toPgVAR() + " and makb = " + pMaKB.toPgVAR();
            string sTong = CmdPgSQL.GetString(cmd);
            // An empty result, meaning no congno row, or exactly "0" counts as nothing recorded.
            // Any other text, a negative sum included, returns true.
            if (sTong == "" || sTong == "0") return false;
            else return true;
        }

        /// <summary>
        /// Kiểm tra xem có phát sinh công nợ tiền hoàn ứng, miễn giảm, thất thu hay không?
        /// true - có phát sinh || false - không phát sinh
        /// </summary>
        private static bool PhatSinh_CHI_MG_TT_Ngoai(String pMaBN, String pMaKB)
        {
            // Same test as PhatSinh_TU_MG_TT_Ngoai but without tamung, so a deposit alone does not
            // block the FEES paths.
            String cmd = "select coalesce(chi,0) + coalesce(miengiam,0) + coalesce(thatthu,0) from current.congno where mabn = " + pMaBN.toPgVAR() + " and makb = " + pMaKB.toPgVAR();
            string sTong = CmdPgSQL.GetString(cmd);
            if (sTong == "" || sTong == "0") return false;
            else return true;
        }

        /// <summary>
        /// Kiểm tra xem phiếu thu có thể chuyển vào nội trú hay không?
        /// true - có thể chuyển || false - không thể chuyển
        /// </summary>
        public static Boolean KiemTraChuyenVao(String pMaBN, String pMaKB, String pMaBA)
        {
            /* Nếu có phát sinh tạm ứng, miễn giảm, thất thu nếu chuyển sẽ bị lỗi vì phần tiền tạm ứng chưa được xử lý */
            if (PhatSinh_TU_MG_TT_Ngoai(pMaBN, pMaKB))
            {
                // Returns before any query when the makb congno row has tamung, chi, miengiam or
                // thatthu; ChuyenVao refuses the same case.
                return false;
            }

            Boolean bresult = false;
            String cmd;
            DataTable dtb = new DataTable();
            Hashtable htbsoct = new Hashtable();
            Hashtable htbCLSCoTT = new Hashtable();
            Hashtable htbssocttonTai = new Hashtable();

            cmd = "";
            // Gives one row per receipt and per paid (dathu 1), noitru 0 chidinhcls row it covers.
            // The LEFT JOINs keep receipts that have no matching chidinhcls, pshdxn or dmcls row,
            // and those columns then come back empty.
            cmd += " SELECT    tc.soct, tc.mabn, tc.makb, tc.thucthu, tc.thucthuct, cd.macls, dm.kho, ";
            cmd += "           COALESCE(cd.soctvp,'') AS soctvp_cls, COALESCE(cd.soctvphd,'') AS soctvphd_cls, ";
            cmd += "           COALESCE(hd.soctvp,'') AS soctvp_thuoc, tc.loaibldv, COALESCE(cd.dath,0) AS dath ";
            cmd += " FROM      current.thuchi AS tc ";
            cmd += " LEFT JOIN current.chidinhcls AS cd ON cd.mabn = tc.mabn AND cd.makb = tc.makb AND cd.dathu = 1 AND cd.noitru = 0 ";
            // A loaibldv 0 or 5 receipt is matched to chidinhcls through soctvp; a loaibldv 1
            // receipt is matched through soctvphd or soctvp.
            cmd += "   AND     (CASE WHEN tc.loaibldv IN (0, 5) THEN cd.soctvp = tc.soct ";
            cmd += "                 WHEN tc.loaibldv = 1 THEN (cd.soctvphd = tc.soct OR cd.soctvp = tc.soct) END";
            cmd += "           )";
            // pshdxn rows join only when their soctvp equals the receipt number, so soctvp_thuoc
            // is either empty or the receipt's own soct.
            cmd += " LEFT JOIN current.pshdxn AS hd ON hd.mabn = tc.mabn AND hd.makh = tc.makb ";
            cmd += "   AND     COALESCE(hd.soctvp,'') <> '' AND hd.soctvp = tc.soct ";
            cmd += " LEFT JOIN current.dmcls AS dm ON dm.macls = cd.macls ";
            cmd += " WHERE     tc.xoa = 0 ";
            cmd += "   AND     tc.noitru = 0 ";
            cmd += "   AND     tc.mabn = " + pMaBN.toPgVAR() + " ";
            cmd += "   AND     tc.makb = " + pMaKB.toPgVAR() + " ";
            cmd += "   AND     tc.loaibldv IN (0, 1, 5) ";
            cmd += "   AND     tc.loai IN ('pt','ttu') ";

            try
            {
                // Errors from the read are rethrown to the caller unchanged.
                dtb = CmdPgSQL.GetDataTable(cmd);
                if (dtb != null && dtb.Rows.Count > 0)
                {
                    foreach (DataRow dro in dtb.Rows)
                    {
                        HashTableAddKey(htbsoct, dro["soct"]);
                        // A receipt referenced from pshdxn enters the exclusion set on its first
                        // row, so none of its rows can become a candidate.
                        HashTableAddKey(htbssocttonTai, dro["soctvp_thuoc"]);
                        // A row whose dmcls kho is "KB.CHUYENVAO" when cknoitru is "1", or "KB"
                        // otherwise, blocks its whole receipt. Its cls receipt numbers go into the
                        // exclusion set, and any candidate already built for this soct under
                        // loaibldv 0, 1 or 5 is dropped. This covers rows of the same receipt that
                        // were read before this one.
                        if ((dro["kho"]?.ToString() ?? "") == ((CKNoiTru == "1") ? "KB.CHUYENVAO" : "KB"))
                        {
                            HashTableAddKey(htbssocttonTai, dro["soctvp_cls"]);
                            HashTableAddKey(htbssocttonTai, dro["soctvphd_cls"]);
                            if (htbCLSCoTT.ContainsKey(dro["soct"]?.ToString() + "_0"))
                            {
                                htbCLSCoTT.Remove(dro["soct"]?.ToString() + "_0");
                            }
                            if (htbCLSCoTT.ContainsKey(dro["soct"]?.ToString() + "_1"))
                            {
                                htbCLSCoTT.Remove(dro["soct"]?.ToString() + "_1");
                            }
                            if (htbCLSCoTT.ContainsKey(dro["soct"]?.ToString() + "_5"))
                            {
                                htbCLSCoTT.Remove(dro["soct"]?.ToString() + "_5");
                            }
                        }
                        {
                            // This block runs for every row. A row becomes a candidate when its
                            // soct is not excluded and each of soctvp_cls and soctvphd_cls is
                            // either empty or not excluded. In a matched row one of those two
                            // equals soct, so a blocking row excludes its own receipt and later
                            // rows of it fail the first test. Example: row 1 (soct A, loaibldv 0,
                            // macls X, empty kho) gives A_0; row 2 (soct A, kho "KB") removes A_0.
                            if (!htbssocttonTai.ContainsKey(dro["soct"])
                                && ((!htbssocttonTai.ContainsKey(dro["soctvp_cls"]) && dro["soctvp_cls"]?.ToString() != "") || dro["soctvp_cls"]?.ToString() == "")
                                && ((!htbssocttonTai.ContainsKey(dro["soctvphd_cls"]) && dro["soctvphd_cls"]?.ToString() != "") || dro["soctvphd_cls"]?.ToString() == ""))
                            {
                                // The value grows by "', '" plus the macls for each row. A receipt
                                // with no matched chidinhcls row still becomes a candidate, with
                                // an empty macls appended.
                                HashTableAddKey(htbCLSCoTT, dro["soct"]?.ToString() + "_" + dro["loaibldv"]?.ToString());
                                htbCLSCoTT[dro["soct"]?.ToString() + "_" + dro["loaibldv"]?.ToString()] += "', '" + dro["macls"]?.ToString();
                            }
                        }
                    }
                    // Returns true as soon as one receipt survives; the gathered macls text is not
                    // read here.
                    if (htbCLSCoTT != null && htbCLSCoTT.Count > 0)
                    {
                        bresult = true;
                    }
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
            return bresult;
        }

        /// <summary>
        /// Returns true when bnnoitru has a row for this mabn, makb and maba with bant 0 and
        /// namvien 1. In that case ChuyenVao sets noitru 0 instead of 1 on the moved thuchi and
        /// chidinhcls rows.
        /// </summary>
        private static bool CheckIsBANTTheoDot(String pMaBN, String pMaKB, String pMaBA)
        {
            string sQuery = "";

            sQuery += " SELECT mabn FROM current.bnnoitru ";
            sQuery += " WHERE mabn=" + pMaBN.toPgVAR() + " AND makb=" + pMaKB.toPgVAR() + " AND maba=" + pMaBA.toPgVAR() + " ";
            sQuery += "    AND bant=0 AND namvien=1 ";


            string sdot = CmdPgSQL.GetString(sQuery);
            return sdot.IsNotEmpty();
        }

        /// <summary>
        /// Kiểm tra xem phiếu thu có thể chuyển vào nội trú hay không?
        /// true - có thể chuyển || false - không thể chuyển
        /// </summary>
        public static Boolean KiemTraChuyenVaoFEES(String pMaBN, String pMaKB, String pMaBA)
        {
            /* Nếu có phát sinh hoàn ứng, miễn giảm, thất thu nếu chuyển sẽ bị lỗi vì phần tiền tạm ứng chưa được xử lý */
            if (PhatSinh_CHI_MG_TT_Ngoai(pMaBN, pMaKB))
            {
                // This path uses the check without tamung, so a recorded deposit alone does not
                // make it return false.
                return false;
            }

            Boolean bresult = false;
            String cmd;
            DataTable dtb = new DataTable();
            Hashtable htbsoct = new Hashtable();
            Hashtable htbCLSCoTT = new Hashtable();
            Hashtable htbssocttonTai = new Hashtable();

            cmd = "";
            cmd += " SELECT    tc.soct, tc.mabn, tc.makb, tc.thucthu, tc.thucthuct, cd.macls, dm.kho, ";
            cmd += "           COALESCE(cd.soctvp,'') AS soctvp_cls, COALESCE(cd.soctvphd,'') AS soctvphd_cls, ";
            cmd += "           COALESCE(hd.soctvp,'') AS soctvp_thuoc, tc.loaibldv, COALESCE(cd.dath,0) AS dath ";
            cmd += " FROM      current.thuchi AS tc ";
            cmd += " LEFT JOIN current.chidinhcls AS cd ON cd.mabn = tc.mabn AND cd.makb = tc.makb AND cd.dathu = 1 AND cd.noitru = 0 ";
            cmd += "   AND     (CASE WHEN tc.loaibldv IN (0, 5) THEN cd.soctvp = tc.soct ";
            // Unlike KiemTraChuyenVao, a loaibldv 1 receipt is matched only through soctvphd here.
            cmd += "                 WHEN tc.loaibldv = 1 THEN cd.soctvphd = tc.soct END";
            cmd += "           )";
            cmd += " LEFT JOIN current.pshdxn AS hd ON hd.mabn = tc.mabn AND hd.makh = tc.makb ";
            cmd += "   AND     COALESCE(hd.soctvp,'') <> '' AND hd.soctvp = tc.soct ";
            cmd += " LEFT JOIN current.dmcls AS dm ON dm.macls = cd.macls ";
            cmd += " WHERE     tc.xoa = 0 ";
            cmd += "   AND     tc.noitru = 0 ";
            cmd += "   AND     tc.mabn = " + pMaBN.toPgVAR() + " ";
            cmd += "   AND     tc.makb = " + pMaKB.toPgVAR() + " ";
            cmd += "   AND     tc.loaibldv IN (0, 1, 5) ";
            cmd += "   AND     tc.loai IN ('pt','ttu') ";

            try
            {
                dtb = CmdPgSQL.GetDataTable(cmd);
                if (dtb != null && dtb.Rows.Count > 0)
                {
                    foreach (DataRow dro in dtb.Rows)
                    {
                        HashTableAddKey(htbsoct, dro["soct"]);
                        HashTableAddKey(htbssocttonTai, dro["soctvp_thuoc"]);
                        // The blocking kho here is always "KB", whatever the cknoitru parameter
                        // holds.
                        if ((dro["kho"]?.ToString() ?? "") == "KB")
                        {
                            HashTableAddKey(htbssocttonTai, dro["soctvp_cls"]);
                            HashTableAddKey(htbssocttonTai, dro["soctvphd_cls"]);
                            if (htbCLSCoTT.ContainsKey(dro["soct"]?.ToString() + "_0"))
                            {
                                htbCLSCoTT.Remove(dro["soct"]?.ToString() + "_0");
                            }
                            if (htbCLSCoTT.ContainsKey(dro["soct"]?.ToString() + "_1"))
                            {
                                htbCLSCoTT.Remove(dro["soct"]?.ToString() + "_1");
                            }
                            if (htbCLSCoTT.ContainsKey(dro["soct"]?.ToString() + "_5"))
                            {
                                htbCLSCoTT.Remove(dro["soct"]?.ToString() + "_5");
                            }
                        }
                        {
                            // Same candidate rule as KiemTraChuyenVao; the method returns true
                            // when any receipt remains.
                            if (!htbssocttonTai.ContainsKey(dro["soct"])
                                && ((!htbssocttonTai.ContainsKey(dro["soctvp_cls"]) && dro["soctvp_cls"]?.ToString() != "") || dro["soctvp_cls"]?.ToString() == "")
                                && ((!htbssocttonTai.ContainsKey(dro["soctvphd_cls"]) && dro["soctvphd_cls"]?.ToString() != "") || dro["soctvphd_cls"]?.ToString() == ""))
                            {
                                HashTableAddKey(htbCLSCoTT, dro["soct"]?.ToString() + "_" + dro["loaibldv"]?.ToString());
                                htbCLSCoTT[dro["soct"]?.ToString() + "_" + dro["loaibldv"]?.ToString()] += "', '" + dro["macls"]?.ToString();
                            }
                        }
                    }
                    if (htbCLSCoTT != null && htbCLSCoTT.Count > 0)
                    {
                        bresult = true;
                    }
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
            return bresult;
        }

        public static void ChuyenVao(String pMaBN, String pMaKB, String pMaBA, String pThangKT, String pNamKT, String pTaiKhoan, String pTenMay)
        {
            /* Nếu có phát sinh tạm ứng, miễn giảm, thất thu nếu chuyển sẽ bị lỗi vì phần tiền tạm ứng chưa được xử lý */
            if (PhatSinh_TU_MG_TT_Ngoai(pMaBN, pMaKB))
            {
                // The user sees the warning and nothing is written.
                MsgBoxAdv.Warning("Có phát sinh công nợ ngoại trú.\nKhông thể chuyển CLS đã thu vào nội trú.");
                return;
            }

            String cmd, scmd;
            DataTable dtb = new DataTable();
            Hashtable htbsoct = new Hashtable();
            Hashtable htbCLSCoTT = new Hashtable();
            Hashtable htbssocttonTai = new Hashtable();

            /* Kiểm tra lại các CLS xem có bi thay đổi trạng thái */
            cmd = "";
            // Same query as KiemTraChuyenVao, read again here, so the batch reflects the rows as
            // they stand at the time of the move.
            cmd += " SELECT    tc.soct, tc.mabn, tc.makb, tc.thucthu, tc.thucthuct, cd.macls, dm.kho, ";
            cmd += "           COALESCE(cd.soctvp,'') AS soctvp_cls, COALESCE(cd.soctvphd,'') AS soctvphd_cls, ";
            cmd += "           COALESCE(hd.soctvp,'') AS soctvp_thuoc, tc.loaibldv, COALESCE(cd.dath,0) AS dath ";
            cmd += " FROM      current.thuchi AS tc ";
            cmd += " LEFT JOIN current.chidinhcls AS cd ON cd.mabn = tc.mabn AND cd.makb = tc.makb AND cd.dathu = 1 AND cd.noitru = 0 ";
            cmd += "   AND     (CASE WHEN tc.loaibldv IN (0, 5) THEN cd.soctvp = tc.soct ";
            cmd += "                 WHEN tc.loaibldv = 1 THEN (cd.soctvphd = tc.soct OR cd.soctvp = tc.soct) END ";
            cmd += "           )";
            cmd += " LEFT JOIN current.pshdxn AS hd ON hd.mabn = tc.mabn AND hd.makh = tc.makb ";
            cmd += "   AND     COALESCE(hd.soctvp,'') <> '' AND hd.soctvp = tc.soct ";
            cmd += " LEFT JOIN current.dmcls AS dm ON dm.macls = cd.macls ";
            cmd += " WHERE     tc.xoa = 0 ";
            cmd += "   AND     tc.noitru = 0 ";
            // replacePgPara fills :mabn and :makb with the toPgVAR forms of the arguments.
            cmd += "   AND     tc.mabn = :mabn ";
            cmd += "   AND     tc.makb = :makb ";
            cmd += "   AND     tc.loaibldv IN (0, 1, 5) ";
            cmd += "   AND     tc.loai IN ('pt','ttu') ";
            cmd = cmd.replacePgPara("mabn", pMaBN.toPgVAR());
            cmd = cmd.replacePgPara("makb", pMaKB.toPgVAR());
            try
            {
                dtb = CmdPgSQL.GetDataTable(cmd);
                if (dtb != null && dtb.Rows.Count > 0)
                {
                    foreach (DataRow dro in dtb.Rows)
                    {
                        HashTableAddKey(htbsoct, dro["soct"]);
                        HashTableAddKey(htbssocttonTai, dro["soctvp_thuoc"]);
                        if ((dro["kho"]?.ToString() ?? "") == ((CKNoiTru == "1") ? "KB.CHUYENVAO" : "KB"))
                        {
                            HashTableAddKey(htbssocttonTai, dro["soctvp_cls"]);
                            HashTableAddKey(htbssocttonTai, dro["soctvphd_cls"]);
                            if (htbCLSCoTT.ContainsKey(dro["soct"]?.ToString() + "_0"))
                            {
                                htbCLSCoTT.Remove(dro["soct"]?.ToString() + "_0");
                            }
                            if (htbCLSCoTT.ContainsKey(dro["soct"]?.ToString() + "_1"))
                            {
                                htbCLSCoTT.Remove(dro["soct"]?.ToString() + "_1");
                            }
                            if (htbCLSCoTT.ContainsKey(dro["soct"]?.ToString() + "_5"))
                            {
                                htbCLSCoTT.Remove(dro["soct"]?.ToString() + "_5");
                            }
                        }
                        {
                            if (!htbssocttonTai.ContainsKey(dro["soct"])
                                && ((!htbssocttonTai.ContainsKey(dro["soctvp_cls"]) && dro["soctvp_cls"]?.ToString() != "") || dro["soctvp_cls"]?.ToString() == "")
                                && ((!htbssocttonTai.ContainsKey(dro["soctvphd_cls"]) && dro["soctvphd_cls"]?.ToString() != "") || dro["soctvphd_cls"]?.ToString() == ""))
                            {
                                HashTableAddKey(htbCLSCoTT, dro["soct"]?.ToString() + "_" + dro["loaibldv"]?.ToString());
                                // Each macls is appended as ", " plus its toPgVAR text, so the
                                // value reads ", m1, m2". Cutting its first two characters later
                                // turns it into an IN list.
                                htbCLSCoTT[dro["soct"]?.ToString() + "_" + dro["loaibldv"]?.ToString()] += ", " + (dro["macls"]?.ToString() ?? "").toPgVAR();
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }

            // Nothing is written when no receipt survives.
            if (htbCLSCoTT != null && htbCLSCoTT.Count > 0)
            {
                string soct = "";
                string macls_query = "";
                string loaibldv = "";
                string soct_query = "";
                decimal dthucthu = 0, dthucthuct = 0;
                // Decides below whether the maba congno row is updated or a new one is inserted.
                Boolean bCongNo = ExistsCongNoNoi(pMaBN, pMaBA);

                scmd = "";
                foreach (DictionaryEntry de in htbCLSCoTT)
                {
                    soct = de.Key?.ToString() ?? "";
                    // Splits the key back into its parts. For "A_1", the last two characters "_1"
                    // give loaibldv "1", and removing "_1" from the key leaves soct "A". This
                    // assumes a one-digit loaibldv, which the query's IN (0, 1, 5) filter
                    // provides.
                    loaibldv = soct.Substring(soct.Length - 2);
                    soct = soct.Replace(loaibldv, "");
                    loaibldv = loaibldv.Replace("_", "");

                    macls_query = de.Value?.ToString() ?? "";
                    if (macls_query != "")
                    {
                        // Drops the leading ", " so the list fits macls IN (...).
                        macls_query = macls_query.Remove(0, 2);
                    }
                    // soct_query collects "A, B, " and is used only in the log text.
                    soct_query += soct + ", ";

                    // Read for each entry with the same arguments; when it is true, the moved rows
                    // get noitru 0.
                    Boolean isTTBANoiTru = CheckIsBANTTheoDot(pMaBN, pMaKB, pMaBA);
                    {
                        scmd += " UPDATE    current.thuchi ";
                        // The receipt's makb becomes maba and its old makb is kept in chuyenptluu,
                        // which ChuyenRa uses to find and restore it.
                        scmd += " SET       makb = " + pMaBA.toPgVAR() + ", noitru = " + (isTTBANoiTru ? 0 : 1) + ", chuyenptluu = " + pMaKB.toPgVAR() + " ";
                        scmd += " WHERE     mabn = " + pMaBN.toPgVAR() + " AND makb = " + pMaKB.toPgVAR() + " AND soct = " + soct.toPgVAR() + "; ";

                        scmd += " UPDATE    current.chidinhcls ";
                        scmd += " SET       maba = " + pMaBA.toPgVAR() + ", noitru = " + (isTTBANoiTru ? 0 : 1) + " ";
                        // chidinhcls rows keep their makb; only maba and noitru change. Only the
                        // listed paid macls of this receipt are affected, matched by the same
                        // soctvp or soctvphd rule as the query.
                        scmd += " WHERE     mabn=" + pMaBN.toPgVAR() + " AND makb=" + pMaKB.toPgVAR() + " AND macls IN (" + macls_query + ")";
                        scmd += "   AND     dathu = 1 ";
                        if (loaibldv == "0" || loaibldv == "5")
                        {
                            scmd += " AND   soctvp = " + soct.toPgVAR() + " ";
                        }
                        else if (loaibldv == "1")
                        {
                            scmd += " AND   (soctvphd = " + soct.toPgVAR() + " OR soctvp = " + soct.toPgVAR() + ") ";
                        }
                        scmd += " ;";

                        // The query repeats a receipt's thucthu and thucthuct on every joined row,
                        // so only the first matching row is added. Example: a receipt with three
                        // cls rows and thucthu 300 adds 300, not 900.
                        DataRow[] foundRows = dtb.Select("soct = '" + soct + "' AND loaibldv = '" + loaibldv + "'");
                        if (foundRows != null && foundRows.Length > 0)
                        {
                            dthucthu += Convert.ToDecimal(foundRows[0]["thucthu"]);
                            dthucthuct += Convert.ToDecimal(foundRows[0]["thucthuct"]);
                        }
                    }
                }
                // Comes after all chidinhcls updates so unpaid child rows copy the maba and noitru
                // just set on their parents.
                scmd += XSQL_Update_CLS_CON(pMaBN, pMaKB);
                if (bCongNo)
                {
                    // The new nock is written out with the added amounts because each SET
                    // expression reads the column's old value. Example: psno 500, thu 200, chi 0,
                    // tamung 100, miengiam 0 and thatthu 0, with dthucthu 300 and dthucthuct 300,
                    // give psno 800, thu 500 and nock 800 - 600 = 200.
                    scmd += " UPDATE  current.congno  ";
                    scmd += " SET ";
                    scmd += "         psno = psno + (" + dthucthu + "), ";
                    scmd += "         thu = thu +(" + dthucthuct + "), ";
                    scmd += "         nock = ((psno + (" + dthucthu + ")) + chi) - (tamung + (thu + (" + dthucthuct + ")) + miengiam + thatthu) ";
                    scmd += " WHERE ";
                    scmd += "         coalesce(mabn,'') = " + pMaBN.toPgVAR() + " ";
                    scmd += "   AND   coalesce(maba,'') = " + pMaBA.toPgVAR() + " ";
                    scmd += "   AND   xoa = 0; ";

                    // The same totals are taken off the makb row, so the amount that enters the
                    // maba row leaves the makb row.
                    scmd += " UPDATE  current.congno  ";
                    scmd += " SET ";
                    scmd += "         psno = psno - (" + dthucthu + "), ";
                    scmd += "         thu = thu -(" + dthucthuct + "), ";
                    scmd += "         nock = ((psno - (" + dthucthu + ")) + chi) - (tamung + (thu - (" + dthucthuct + ")) + miengiam + thatthu) ";
                    scmd += " WHERE ";
                    scmd += "         coalesce(mabn,'') = " + pMaBN.toPgVAR() + " ";
                    scmd += "   AND   coalesce(makb,'') = " + pMaKB.toPgVAR() + " ";
                    scmd += "   AND   xoa = 0; ";

                }
                else
                {
                    // When no maba row exists yet, one is inserted with an empty makb, psno and
                    // thu set to the totals, nock 0, and thangkt and namkt from the arguments.
                    scmd += " INSERT INTO current.congno ";
                    scmd += "       (mabn, makb, maba, nodk, psno, thu, chi,nock, xoa, ngayxoa, ";
                    scmd += "       thangkt, namkt, miengiam, tamung, thatthu, tungoaitru, ngaymg, ";
                    scmd += "       ngaytt, taikhoanmg, taikhoantt ) ";
                    scmd += " VALUES ";
                    scmd += "       (" + pMaBN.toPgVAR() + ", '', " + pMaBA.toPgVAR() + ", 0, " + dthucthu + ", " + dthucthuct + ", 0, 0, 0, null, ";
                    scmd += "       " + pThangKT.toPgVAR() + ", " + pNamKT.toPgVAR() + ", 0, 0, 0, 0, null, ";
                    scmd += "       null, '', '' ) ";
                    scmd += " ;";
                    scmd += " UPDATE  current.congno  ";
                    scmd += " SET ";
                    scmd += "         psno = psno - (" + dthucthu + "), ";
                    scmd += "         thu = thu -(" + dthucthuct + "), ";
                    scmd += "         nock = ((psno - (" + dthucthu + ")) + chi) - (tamung + (thu - (" + dthucthuct + ")) + miengiam + thatthu) ";
                    scmd += " WHERE ";
                    scmd += "         coalesce(mabn,'') = " + pMaBN.toPgVAR() + " ";
                    scmd += "   AND   coalesce(makb,'') = " + pMaKB.toPgVAR() + "  ";
                    scmd += "   AND   xoa = 0; ";
                }
                scmd += ";";
                // The log row records the acting account and machine, and the mabn, makb, maba and
                // moved receipt numbers.
                scmd += " INSERT INTO   current.nhatky ";
                scmd += "               (taikhoan,ngaygio,tenmay,tacvu,module,noidung) ";
                scmd += " VALUES ";
                scmd += "               (" + pTaiKhoan.toPgVAR() + ",current_timestamp," + pTenMay.toPgVAR() + ", ";
                scmd += "               'Chuyển phiếu thu vào nội trú','4', ";
                scmd += "               " + ("Mã BN: " + pMaBN + " - Mã KB: " + pMaKB + " - Mã BA: " + pMaBA + ". Chứng từ: " + soct_query).toPgVAR() + "); ";
                try
                {
                    // The receipt moves, cls moves, child sync, congno changes and log are sent as
                    // one text in a single call, and errors are rethrown.
                    CmdPgSQL.ExecuteSQL(scmd, null);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Makes the same transfer as ChuyenVao, with these differences: the congno pre-check
        /// ignores tamung, a loaibldv 1 receipt is matched only through soctvphd, the blocking kho
        /// is always "KB" and noitru is always set to 1. It returns false when the pre-check fails,
        /// when no receipt qualifies or when the write throws, and true after the write succeeds.
        /// Errors from the candidate query are still rethrown.
        /// </summary>
        public static Boolean ChuyenVaoFEES(String pMaBN, String pMaKB, String pMaBA, String pThangKT, String pNamKT, String pTaiKhoan, String pTenMay)
        {
            /* Nếu có phát sinh hoàn ứng, miễn giảm, thất thu nếu chuyển sẽ bị lỗi vì phần tiền tạm ứng chưa được xử lý */
            if (PhatSinh_CHI_MG_TT_Ngoai(pMaBN, pMaKB))
            {
                MsgBoxAdv.Warning("Có phát sinh công nợ (hoàn ứng, thất thu, miễn giảm) ngoại trú.\nKhông thể chuyển CLS đã thu vào nội trú.");
                return false;
            }

            String cmd;
            DataTable dtb = new DataTable();
            Hashtable htbsoct = new Hashtable();
            Hashtable htbCLSCoTT = new Hashtable();
            Hashtable htbssocttonTai = new Hashtable();

            /* Kiểm tra lại các CLS xem có bi thay đổi trạng thái */
            cmd = "";
            cmd += " SELECT    tc.soct, tc.mabn, tc.makb, tc.thucthu, tc.thucthuct, cd.macls, dm.kho, ";
            cmd += "           COALESCE(cd.soctvp,'') AS soctvp_cls, COALESCE(cd.soctvphd,'') AS soctvphd_cls, ";
            cmd += "           COALESCE(hd.soctvp,'') AS soctvp_thuoc, tc.loaibldv, COALESCE(cd.dath,0) AS dath ";
            cmd += " FROM      current.thuchi AS tc ";
            cmd += " LEFT JOIN current.chidinhcls AS cd ON cd.mabn = tc.mabn AND cd.makb = tc.makb AND cd.dathu = 1 AND cd.noitru = 0 ";
            cmd += "   AND     (CASE WHEN tc.loaibldv IN (0, 5) THEN cd.soctvp = tc.soct ";
            cmd += "                 WHEN tc.loaibldv = 1 THEN cd.soctvphd = tc.soct END";
            cmd += "           )";
            cmd += " LEFT JOIN current.pshdxn AS hd ON hd.mabn = tc.mabn AND hd.makh = tc.makb ";
            cmd += "   AND     COALESCE(hd.soctvp,'') <> '' AND hd.soctvp = tc.soct ";
            cmd += " LEFT JOIN current.dmcls AS dm ON dm.macls = cd.macls ";
            cmd += " WHERE     tc.xoa = 0 ";
            cmd += "   AND     tc.noitru = 0 ";
            cmd += "   AND     tc.mabn = :mabn ";
            cmd += "   AND     tc.makb = :makb ";
            cmd += "   AND     tc.loaibldv IN (0, 1, 5) ";
            cmd += "   AND     tc.loai IN ('pt','ttu') ";
            // Fills both placeholders in one replacePgPara call.
            cmd = cmd.replacePgPara(new string[] { "mabn", "makb" }, new string[] { pMaBN.toPgVAR(), pMaKB.toPgVAR() });

            try
            {
                dtb = CmdPgSQL.GetDataTable(cmd);
                if (dtb != null && dtb.Rows.Count > 0)
                {
                    foreach (DataRow dro in dtb.Rows)
                    {
                        HashTableAddKey(htbsoct, dro["soct"]);
                        HashTableAddKey(htbssocttonTai, dro["soctvp_thuoc"]);
                        if ((dro["kho"]?.ToString() ?? "") == "KB")
                        {
                            HashTableAddKey(htbssocttonTai, dro["soctvp_cls"]);
                            HashTableAddKey(htbssocttonTai, dro["soctvphd_cls"]);
                            if (htbCLSCoTT.ContainsKey(dro["soct"]?.ToString() + "_0"))
                            {
                                htbCLSCoTT.Remove(dro["soct"]?.ToString() + "_0");
                            }
                            if (htbCLSCoTT.ContainsKey(dro["soct"]?.ToString() + "_1"))
                            {
                                htbCLSCoTT.Remove(dro["soct"]?.ToString() + "_1");
                            }
                            if (htbCLSCoTT.ContainsKey(dro["soct"]?.ToString() + "_5"))
                            {
                                htbCLSCoTT.Remove(dro["soct"]?.ToString() + "_5");
                            }
                        }
                        {
                            if (!htbssocttonTai.ContainsKey(dro["soct"])
                                && ((!htbssocttonTai.ContainsKey(dro["soctvp_cls"]) && dro["soctvp_cls"]?.ToString() != "") || dro["soctvp_cls"]?.ToString() == "")
                                && ((!htbssocttonTai.ContainsKey(dro["soctvphd_cls"]) && dro["soctvphd_cls"]?.ToString() != "") || dro["soctvphd_cls"]?.ToString() == ""))
                            {
                                HashTableAddKey(htbCLSCoTT, dro["soct"]?.ToString() + "_" + dro["loaibldv"]?.ToString());
                                htbCLSCoTT[dro["soct"]?.ToString() + "_" + dro["loaibldv"]?.ToString()] += ", " + (dro["macls"]?.ToString() ?? "").toPgVAR();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            if (htbCLSCoTT != null && htbCLSCoTT.Count > 0)
            {
                string soct = "";
                string macls_query = "";
                string loaibldv = "";
                string soct_query = "";
                decimal dthucthu = 0, dthucthuct = 0;
                Boolean bCongNo = ExistsCongNoNoi(pMaBN, pMaBA);

                cmd = "";
                foreach (DictionaryEntry de in htbCLSCoTT)
                {
                    soct = de.Key?.ToString() ?? "";
                    loaibldv = soct.Substring(soct.Length - 2);
                    soct = soct.Replace(loaibldv, "");
                    loaibldv = loaibldv.Replace("_", "");
                    macls_query = de.Value?.ToString() ?? "";
                    if (macls_query != "")
                    {
                        macls_query = macls_query.Remove(0, 2);
                    }
                    soct_query += soct + ", ";

                    cmd += " UPDATE    current.thuchi ";
                    // :maba, :makb and :mabn stay as placeholders until the single replacePgPara
                    // call at the end, while soct and macls values are written in directly.
                    cmd += " SET       makb = :maba, noitru = 1, chuyenptluu = :makb ";
                    cmd += " WHERE     mabn = :mabn AND makb = :makb AND soct = " + soct.toPgVAR() + "; ";

                    cmd += " UPDATE    current.chidinhcls ";
                    cmd += " SET       maba = :maba, noitru = 1 ";
                    cmd += " WHERE     mabn = :mabn AND makb = :makb AND macls IN (" + macls_query + ") ";
                    cmd += "   AND     dathu = 1 ";
                    if (loaibldv == "0" || loaibldv == "5")
                    {
                        cmd += " AND   soctvp = " + soct.toPgVAR() + " ";
                    }
                    else if (loaibldv == "1")
                    {
                        // Follows the query's join, in which loaibldv 1 matches only through
                        // soctvphd.
                        cmd += " AND   soctvphd = " + soct.toPgVAR() + " ";
                    }
                    cmd += " ;";

                    DataRow[] foundRows = dtb.Select("soct = '" + soct + "' AND loaibldv = '" + loaibldv + "'");
                    if (foundRows != null && foundRows.Length > 0)
                    {
                        dthucthu += Convert.ToDecimal(foundRows[0]["thucthu"]);
                        dthucthuct += Convert.ToDecimal(foundRows[0]["thucthuct"]);
                    }
                }

                cmd += XSQL_Update_CLS_CON(pMaBN, pMaKB);
                if (bCongNo)
                {
                    cmd += " UPDATE  current.congno  ";
                    cmd += " SET ";
                    cmd += "         psno = psno + (" + dthucthu + "), ";
                    cmd += "         thu = thu +(" + dthucthuct + "), ";
                    cmd += "         nock = ((psno + (" + dthucthu + ")) + chi) - (tamung + (thu + (" + dthucthuct + ")) + miengiam + thatthu) ";
                    cmd += " WHERE ";
                    cmd += "         coalesce(mabn,'') = :mabn ";
                    cmd += "   AND   coalesce(maba,'') = :maba ";
                    cmd += "   AND   xoa = 0; ";

                    cmd += " UPDATE  current.congno  ";
                    cmd += " SET ";
                    cmd += "         psno = psno - (" + dthucthu + "), ";
                    cmd += "         thu = thu -(" + dthucthuct + "), ";
                    cmd += "         nock = ((psno - (" + dthucthu + ")) + chi) - (tamung + (thu - (" + dthucthuct + ")) + miengiam + thatthu) ";
                    cmd += " WHERE ";
                    cmd += "         coalesce(mabn,'') = :mabn ";
                    cmd += "   AND   coalesce(makb,'') = :makb ";
                    cmd += "   AND   xoa = 0; ";
                }
                else
                {
                    cmd += " INSERT INTO current.congno ";
                    cmd += "       (mabn, makb, maba, nodk, psno, thu, chi,nock, xoa, ngayxoa, ";
                    cmd += "       thangkt, namkt, miengiam, tamung, thatthu, tungoaitru, ngaymg, ";
                    cmd += "       ngaytt, taikhoanmg, taikhoantt ) ";
                    cmd += " VALUES ";
                    // The insert also uses placeholders, :thangkt and :namkt among them.
                    cmd += "       (:mabn, '', :maba, 0, " + dthucthu + ", " + dthucthuct + ", 0, 0, 0, null, ";
                    cmd += "       :thangkt, :namkt, 0, 0, 0, 0, null, ";
                    cmd += "       null, '', '' ) ";
                    cmd += " ;";
                    cmd += " UPDATE  current.congno  ";
                    cmd += " SET ";
                    cmd += "         psno = psno - (" + dthucthu + "), ";
                    cmd += "         thu = thu -(" + dthucthuct + "), ";
                    cmd += "         nock = ((psno - (" + dthucthu + ")) + chi) - (tamung + (thu - (" + dthucthuct + ")) + miengiam + thatthu) ";
                    cmd += " WHERE ";
                    cmd += "         coalesce(mabn,'') = :mabn ";
                    cmd += "   AND   coalesce(makb,'') = :makb ";
                    cmd += "   AND   xoa = 0; ";
                }
                cmd += ";";
                cmd += " INSERT INTO   current.nhatky ";
                cmd += "               (taikhoan,ngaygio,tenmay,tacvu,module,noidung) ";
                cmd += " VALUES ";
                cmd += "               (" + pTaiKhoan.toPgVAR() + ",current_timestamp," + pTenMay.toPgVAR() + ", ";
                cmd += "               'Chuyển phiếu thu vào nội trú','4', ";
                cmd += "               " + ("Mã BN: " + pMaBN + " - Mã KB: " + pMaKB + " - Mã BA: " + pMaBA + ". Chứng từ: " + soct_query).toPgVAR() + "); ";
                // Fills every placeholder of the assembled batch at once, so it has to run after
                // the last statement is appended.
                cmd = cmd.replacePgPara(new string[] { "mabn", "maba", "makb", "thangkt", "namkt" }, new string[] { pMaBN.toPgVAR(), pMaBA.toPgVAR(), pMaKB.toPgVAR(), pThangKT.toPgVAR(), pNamKT.toPgVAR() });
                try
                {
                    CmdPgSQL.ExecuteSQL(cmd, null);
                    return true;
                }
                catch (Exception)
                {
                    // A failed write becomes false and the exception is not passed on.
                    return false;
                }
            }
            else return false;
        }

        /// <summary>
        /// Kiểm tra xem phiếu thu có thể chuyển ra ngoại trú hay không?
        /// true - có thể chuyển || false - không thể chuyển
        /// </summary>
        private static Boolean KiemTraChuyenRa(String pMaBN, String pMaKB, String pMaBA)
        {
            Boolean bresult = false;
            String cmd;
            DataTable dtb = new DataTable();
            Hashtable htbsoct = new Hashtable();
            Hashtable htbCLSCoTT = new Hashtable();
            Hashtable htbCLSConTT = new Hashtable();

            /* Kiểm tra PTT này còn CLS nào không */
            cmd = "";
            // Reads receipts moved by ChuyenVao: noitru 1, makb equal to maba and chuyenptluu
            // equal to the old makb. They are joined to the paid noitru 1 chidinhcls rows that now
            // carry that maba; kho and soctvp_thuoc are constant empty strings here.
            cmd += " SELECT    tc.soct, tc.mabn, tc.makb, tc.thucthu, tc.thucthuct, cd.macls, '' AS kho, ";
            cmd += "           COALESCE(cd.soctvp,'') AS soctvp_cls, COALESCE(cd.soctvphd,'') AS soctvphd_cls, ";
            cmd += "           '' AS soctvp_thuoc, tc.loaibldv, COALESCE(cd.dath,0) AS dath ";
            cmd += " FROM      current.thuchi AS tc ";
            cmd += " LEFT JOIN current.chidinhcls AS cd ON cd.mabn = tc.mabn AND cd.maba = tc.makb AND cd.dathu = 1 AND cd.noitru = 1 ";
            cmd += "   AND     (CASE WHEN tc.loaibldv IN (0, 5) THEN cd.soctvp = tc.soct ";
            cmd += "                 WHEN tc.loaibldv = 1 THEN cd.soctvphd = tc.soct END";
            cmd += "           )";
            cmd += " WHERE     tc.xoa = 0 ";
            cmd += "   AND     tc.noitru = 1 ";
            cmd += "   AND     tc.mabn = :mabn ";
            cmd += "   AND     tc.makb = :maba ";
            cmd += "   AND     tc.chuyenptluu = :makb ";
            cmd += "   AND     tc.loaibldv IN (0, 1, 5) ";
            cmd += "   AND     tc.loai IN ('pt','ttu') ";
            cmd = cmd.replacePgPara("mabn", pMaBN.toPgVAR());
            cmd = cmd.replacePgPara("makb", pMaKB.toPgVAR());
            cmd = cmd.replacePgPara("maba", pMaBA.toPgVAR());
            try
            {
                dtb = CmdPgSQL.GetDataTable(cmd);
                if (dtb != null && dtb.Rows.Count > 0)
                {
                    foreach (DataRow dro in dtb.Rows)
                    {
                        HashTableAddKey(htbsoct, dro["soct"]);
                        // In the first pass every row adds its receipt as a candidate and appends
                        // its macls, with no kho or pshdxn exclusion.
                        HashTableAddKey(htbCLSCoTT, dro["soct"]?.ToString() + "_" + dro["loaibldv"]?.ToString());
                        htbCLSCoTT[dro["soct"]?.ToString() + "_" + dro["loaibldv"]?.ToString()] += "', '" + dro["macls"]?.ToString();
                    }
                    foreach (DataRow dro in dtb.Rows)
                    {
                        // In the second pass && binds tighter than ||. A receipt is dropped when a
                        // non-empty soctvp_cls, or a non-empty soctvphd_cls, names a receipt that
                        // is not a candidate with the same loaibldv. Earlier removals in this pass
                        // count, so dropping one receipt can drop others read after it. Example:
                        // soct B, loaibldv 1, soctvphd_cls B and soctvp_cls A; with no "A_1" key,
                        // B_1 is removed.
                        if ((dro["soctvp_cls"]?.ToString() ?? "") != "" && !htbCLSCoTT.ContainsKey(dro["soctvp_cls"]?.ToString() + "_" + dro["loaibldv"]?.ToString())
                            || (dro["soctvphd_cls"]?.ToString() ?? "") != "" && !htbCLSCoTT.ContainsKey(dro["soctvphd_cls"]?.ToString() + "_" + dro["loaibldv"]?.ToString()))
                        {
                            HashTableAddKey(htbCLSConTT, dro["soct"]);
                            htbCLSCoTT.Remove(dro["soct"]?.ToString() + "_" + dro["loaibldv"]?.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // Returns true when at least one moved receipt can go back.
            if (htbCLSCoTT != null && htbCLSCoTT.Count > 0)
                bresult = true;
            else
                bresult = false;

            return bresult;
        }

        /// <summary>
        /// Reverses ChuyenVao for receipts whose chuyenptluu is this makb, using the same two-pass
        /// candidate rule as KiemTraChuyenRa and no congno pre-check. Each surviving receipt's
        /// thuchi row returns to makb with noitru 0 and an empty chuyenptluu, and its chidinhcls
        /// rows lose their maba. Children are then synced, and the totals move from the maba congno
        /// row back to the makb row.
        /// </summary>
        public static void ChuyenRa(String pMaBN, String pMaKB, String pMaBA, String pThangKT, String pNamKT, String pTaiKhoan, String pTenMay)
        {
            String cmd;
            DataTable dtb = new DataTable();
            Hashtable htbsoct = new Hashtable();
            Hashtable htbCLSCoTT = new Hashtable();
            Hashtable htbCLSConTT = new Hashtable();

            /* Kiểm tra PTT này còn CLS nào không */
            cmd = "";
            cmd += " SELECT    tc.soct, tc.mabn, tc.makb, tc.thucthu, tc.thucthuct, cd.macls, '' AS kho, ";
            cmd += "           COALESCE(cd.soctvp,'') AS soctvp_cls, COALESCE(cd.soctvphd,'') AS soctvphd_cls, ";
            cmd += "           '' AS soctvp_thuoc, tc.loaibldv, COALESCE(cd.dath,0) AS dath ";
            cmd += " FROM      current.thuchi AS tc ";
            // chidinhcls is found through maba equal to the receipt's current makb, because
            // ChuyenVao left chidinhcls.makb unchanged.
            cmd += " LEFT JOIN current.chidinhcls AS cd ON cd.mabn = tc.mabn AND cd.maba = tc.makb AND cd.dathu = 1 AND cd.noitru = 1 ";
            cmd += "   AND     (CASE WHEN tc.loaibldv IN (0, 5) THEN cd.soctvp = tc.soct ";
            cmd += "                 WHEN tc.loaibldv = 1 THEN cd.soctvphd = tc.soct END";
            cmd += "           )";
            cmd += " WHERE     tc.xoa = 0 ";
            cmd += "   AND     tc.noitru = 1 ";
            cmd += "   AND     tc.mabn = " + pMaBN.toPgVAR() + " ";
            cmd += "   AND     tc.makb = " + pMaBA.toPgVAR() + " ";
            cmd += "   AND     tc.chuyenptluu = " + pMaKB.toPgVAR() + " ";
            cmd += "   AND     tc.loaibldv IN (0, 1, 5) ";
            cmd += "   AND     tc.loai IN ('pt','ttu') ";
            cmd = cmd.replacePgPara("mabn", pMaBN.toPgVAR());
            cmd = cmd.replacePgPara("makb", pMaKB.toPgVAR());
            cmd = cmd.replacePgPara("maba", pMaBA.toPgVAR());
            try
            {
                dtb = CmdPgSQL.GetDataTable(cmd);
                if (dtb != null && dtb.Rows.Count > 0)
                {
                    foreach (DataRow dro in dtb.Rows)
                    {
                        HashTableAddKey(htbsoct, dro["soct"]);
                        HashTableAddKey(htbCLSCoTT, dro["soct"]?.ToString() + "_" + dro["loaibldv"]?.ToString());
                        // The macls text is built with toPgVAR here, as in ChuyenVao, so it can
                        // feed the IN list below.
                        htbCLSCoTT[dro["soct"]?.ToString() + "_" + dro["loaibldv"]?.ToString()] += ", " + (dro["macls"]?.ToString() ?? "").toPgVAR();
                    }
                    foreach (DataRow dro in dtb.Rows)
                    {
                        // Same drop rule as KiemTraChuyenRa, order dependence included.
                        if ((dro["soctvp_cls"]?.ToString() ?? "") != "" && !htbCLSCoTT.ContainsKey(dro["soctvp_cls"]?.ToString() + "_" + dro["loaibldv"]?.ToString())
                            || (dro["soctvphd_cls"]?.ToString() ?? "") != "" && !htbCLSCoTT.ContainsKey(dro["soctvphd_cls"]?.ToString() + "_" + dro["loaibldv"]?.ToString()))
                        {
                            HashTableAddKey(htbCLSConTT, dro["soct"]);
                            htbCLSCoTT.Remove(dro["soct"]?.ToString() + "_" + dro["loaibldv"]?.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            if (htbCLSCoTT != null && htbCLSCoTT.Count > 0)
            {
                string soct = "";
                string macls_query = "";
                string loaibldv = "";
                string soct_query = "";
                decimal dthucthu = 0, dthucthuct = 0;
                Boolean bCongNo = ExistsCongNoNoi(pMaBN, pMaBA);

                cmd = "";
                foreach (DictionaryEntry de in htbCLSCoTT)
                {
                    soct = de.Key?.ToString() ?? "";
                    loaibldv = soct.Substring(soct.Length - 2);
                    soct = soct.Replace(loaibldv, "");
                    loaibldv = loaibldv.Replace("_", "");

                    macls_query = de.Value?.ToString() ?? "";
                    if (macls_query != "")
                    {
                        macls_query = macls_query.Remove(0, 2);
                    }
                    soct_query += soct + ", ";

                    cmd += " UPDATE    current.thuchi ";
                    // Restores the receipt to makb and clears chuyenptluu, so the receipt no
                    // longer matches this query.
                    cmd += " SET       makb = " + pMaKB.toPgVAR() + ", noitru = 0, chuyenptluu = '' ";
                    cmd += " WHERE     mabn = " + pMaBN.toPgVAR() + " AND makb = " + pMaBA.toPgVAR() + " AND soct = " + soct.toPgVAR() + "; ";

                    cmd += " UPDATE    current.chidinhcls ";
                    cmd += " SET       maba = '', noitru = 0 ";
                    // Limited to rows whose maba is the one being left, matched by the same soctvp
                    // or soctvphd rule as the query.
                    cmd += " WHERE     mabn = :mabn AND makb = :makb AND maba = :maba AND macls IN (" + macls_query + ") ";
                    cmd += "   AND     dathu = 1 ";
                    if (loaibldv == "0" || loaibldv == "5")
                    {
                        cmd += " AND   soctvp = " + soct.toPgVAR() + " ";
                    }
                    else if (loaibldv == "1")
                    {
                        cmd += " AND   soctvphd = " + soct.toPgVAR() + " ";
                    }
                    cmd += " ;";

                    // Totals again take only one row per receipt, as in ChuyenVao.
                    DataRow[] foundRows = dtb.Select("soct = '" + soct + "' AND loaibldv = '" + loaibldv + "'");
                    if (foundRows != null && foundRows.Length > 0)
                    {
                        dthucthu += Convert.ToDecimal(foundRows[0]["thucthu"]);
                        dthucthuct += Convert.ToDecimal(foundRows[0]["thucthuct"]);
                    }
                }

                // Runs after the chidinhcls updates so unpaid children take their parents' cleared
                // maba and noitru 0.
                cmd += XSQL_Update_CLS_CON(pMaBN, pMaKB);

                // The makb row gains the totals and the maba row loses them, the mirror of
                // ChuyenVao. There is no insert here, so a congno row that does not exist is not
                // created.
                cmd += " UPDATE  current.congno  ";
                cmd += " SET ";
                cmd += "         psno = psno + (" + dthucthu + "), ";
                cmd += "         thu = thu +(" + dthucthuct + "), ";
                cmd += "         nock = ((psno + (" + dthucthu + ")) + chi) - (tamung + (thu + (" + dthucthuct + ")) + miengiam + thatthu) ";
                cmd += " WHERE ";
                cmd += "         coalesce(mabn,'') = :mabn ";
                cmd += "   AND   coalesce(makb,'') = :makb ";
                cmd += "   AND   xoa = 0; ";

                cmd += " UPDATE  current.congno  ";
                cmd += " SET ";
                cmd += "         psno = psno - (" + dthucthu + "), ";
                cmd += "         thu = thu -(" + dthucthuct + "), ";
                cmd += "         nock = ((psno - (" + dthucthu + ")) + chi) - (tamung + (thu - (" + dthucthuct + ")) + miengiam + thatthu) ";
                cmd += " WHERE ";
                cmd += "         coalesce(mabn,'') = :mabn ";
                cmd += "   AND   coalesce(maba,'') = :maba ";
                cmd += "   AND   xoa = 0; ";

                cmd += ";";
                cmd += " INSERT INTO   current.nhatky ";
                cmd += "               (taikhoan,ngaygio,tenmay,tacvu,module,noidung) ";
                cmd += " VALUES ";
                cmd += "               (" + pTaiKhoan.toPgVAR() + ",current_timestamp," + pTenMay.toPgVAR() + ", ";
                cmd += "               'Chuyển phiếu thu ra ngoại trú','4', ";
                cmd += "               " + ("Mã BN: " + pMaBN + " - Mã KB: " + pMaKB + " - Mã BA: " + pMaBA + ". Chứng từ: " + soct_query).toPgVAR() + "); ";
                // Fills the placeholders in the chidinhcls and congno statements; the thuchi
                // statements already hold literal values.
                cmd = cmd.replacePgPara("mabn", pMaBN.toPgVAR());
                cmd = cmd.replacePgPara("maba", pMaBA.toPgVAR());
                cmd = cmd.replacePgPara("makb", pMaKB.toPgVAR());
                cmd = cmd.replacePgPara("thangkt", pThangKT.toPgVAR());
                cmd = cmd.replacePgPara("namkt", pNamKT.toPgVAR());
                try
                {
                    // Errors from the write are rethrown to the caller.
                    CmdPgSQL.ExecuteSQL(cmd, null);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
    }
}
