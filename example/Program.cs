/*
 * Takes a job keyword plus three identifiers from the command line and runs the matching check or
 * transfer method of CPhiDaThu or ChuyenCPhiTamUng, printing the result for most jobs. Month,
 * year, user account and machine name come from the current date and environment rather than from
 * arguments.
 */
using System;
using DLLFees;

namespace Example
{
    public class Program
    {
        /// <summary>
        /// Làm phần của chương trình bệnh viện: gọi một việc của DLLFees với mabn, makb, maba
        /// </summary>
        public static void Main(string[] args)
        {
            // Any argument count other than four becomes four empty strings; an empty job matches
            // no case, so the usage line is printed.
            if (args.Length != 4) args = new string[] { "", "", "", "" };
            string pJob = args[0], pMaBN = args[1], pMaKB = args[2], pMaBA = args[3];
            // Month is not zero-padded, so March gives "3" and December gives "12".
            string pThangKT = DateTime.Today.Month.ToString(), pNamKT = DateTime.Today.Year.ToString();
            string pTaiKhoan = Environment.UserName, pTenMay = Environment.MachineName;

            // Matching is exact and case-sensitive, so "Vao" falls through to the usage line.
            switch (pJob)
            {
                case "kiemtravao":
                    Console.WriteLine("KiemTraChuyenVao: " + CPhiDaThu.KiemTraChuyenVao(pMaBN, pMaKB, pMaBA));
                    Console.WriteLine("KiemTraChuyenVaoFEES: " + CPhiDaThu.KiemTraChuyenVaoFEES(pMaBN, pMaKB, pMaBA));
                    break;
                case "vao":
                    // For this job and "ra", nothing is written to the console.
                    CPhiDaThu.ChuyenVao(pMaBN, pMaKB, pMaBA, pThangKT, pNamKT, pTaiKhoan, pTenMay);
                    break;
                case "vaofees":
                    Console.WriteLine("ChuyenVaoFEES: " + CPhiDaThu.ChuyenVaoFEES(pMaBN, pMaKB, pMaBA, pThangKT, pNamKT, pTaiKhoan, pTenMay));
                    break;
                case "ra":
                    CPhiDaThu.ChuyenRa(pMaBN, pMaKB, pMaBA, pThangKT, pNamKT, pTaiKhoan, pTenMay);
                    break;
                case "tamungvao":
                    // The ChuyenCPhiTamUng calls take account and machine before month and year,
                    // the reverse of the CPhiDaThu calls.
                    Console.WriteLine("ChuyenVao: " + ChuyenCPhiTamUng.ChuyenVao(pMaBN, pMaKB, pMaBA, pTaiKhoan, pTenMay, pThangKT, pNamKT));
                    break;
                case "kiemtratamungra":
                    Console.WriteLine("KiemTraChuyenRa: " + ChuyenCPhiTamUng.KiemTraChuyenRa(pMaBN, pMaKB, pMaBA, pTaiKhoan, pTenMay, pThangKT, pNamKT));
                    break;
                case "tamungra":
                    Console.WriteLine("ChuyenRa: " + ChuyenCPhiTamUng.ChuyenRa(pMaBN, pMaKB, pMaBA, pTaiKhoan, pTenMay, pThangKT, pNamKT));
                    break;
                case "dienbien":
                    Console.WriteLine("checkCoThayDoiDienBienBA: " + ChuyenCPhiTamUng.checkCoThayDoiDienBienBA(pMaBN, pMaKB, pMaBA));
                    break;
                default:
                    Console.WriteLine("usage: dotnet run --project example -- kiemtravao|vao|vaofees|ra|tamungvao|kiemtratamungra|tamungra|dienbien <mabn> <makb> <maba>");
                    break;
            }
        }
    }
}
