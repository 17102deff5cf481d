-- Các bảng của schema current mà DLLFees dùng
CREATE SCHEMA IF NOT EXISTS current;

CREATE TABLE current.congno (
    mabn varchar, makb varchar, maba varchar,
    nodk numeric DEFAULT 0, psno numeric DEFAULT 0, thu numeric DEFAULT 0, chi numeric DEFAULT 0, nock numeric DEFAULT 0,
    xoa smallint DEFAULT 0, ngayxoa timestamp, thangkt varchar, namkt varchar,
    miengiam numeric DEFAULT 0, tamung numeric DEFAULT 0, thatthu numeric DEFAULT 0, tungoaitru numeric DEFAULT 0,
    mabant varchar, ngaymg timestamp, ngaytt timestamp, taikhoanmg varchar, taikhoantt varchar
);

CREATE TABLE current.dmbenhnhan (mabn varchar, holot varchar, ten varchar);

CREATE TABLE current.nhatky (taikhoan varchar, ngaygio timestamp, tenmay varchar, tacvu varchar, module varchar, noidung varchar);

CREATE TABLE current.bnnoitru (
    mabn varchar, makb varchar, maba varchar, maicd varchar,
    bant smallint DEFAULT 0, namvien smallint DEFAULT 0
);

CREATE TABLE current.thuchi (
    soct varchar, mabn varchar, makb varchar, loai varchar, loaibldv smallint DEFAULT 0,
    thucthu numeric DEFAULT 0, thucthuct numeric DEFAULT 0,
    xoa smallint DEFAULT 0, noitru smallint DEFAULT 0, chuyenptluu varchar
);

CREATE TABLE current.chidinhcls (
    mabn varchar, makb varchar, maba varchar, macls varchar,
    dath smallint DEFAULT 0, dathu smallint DEFAULT 0, noitru smallint DEFAULT 0, xoa smallint DEFAULT 0,
    soctvp varchar, soctvphd varchar,
    dongia numeric DEFAULT 0, giabh numeric DEFAULT 0, thanhtien numeric DEFAULT 0
);

CREATE TABLE current.pshdxn (mabn varchar, makh varchar, soctvp varchar);

CREATE TABLE current.dmcls (macls varchar, macha varchar, kho varchar, sudung smallint DEFAULT 0);

CREATE TABLE current.thamso (ten varchar, giatri varchar);
