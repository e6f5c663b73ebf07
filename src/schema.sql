-- 数据库结构：两个服务文件用到的表、视图 v_g_spdm 和存储过程
create table s_user_pos (
    shopid varchar(20) not null,
    usercode varchar(20) not null,
    username varchar(50) null,
    password varchar(50) null,
    Tokenid varchar(50) null,
    Tokentime datetime null
)
GO
create table s_user (
    usercode varchar(20) not null,
    username varchar(50) null,
    password varchar(50) null,
    shopid varchar(20) null,
    c_ip1 varchar(50) null,
    n_ShowMoney int null,
    n_jiny int null,
    Tokenid varchar(50) null,
    Tokentime datetime null
)
GO
create table s_shopid (
    n_id int null,
    shopid varchar(20) not null,
    shopname varchar(50) null,
    c_hez varchar(20) null,
    c_shangc varchar(20) null
)
GO
create table g_meeting (
    scripno varchar(20) null,
    shopid varchar(20) null,
    iotime datetime null,
    code varchar(20) null,
    colorid varchar(20) null,
    xsize varchar(20) null,
    amount decimal(18, 2) null,
    price decimal(18, 2) null,
    rebate decimal(18, 2) null,
    sale decimal(18, 2) null,
    orgprice decimal(18, 2) null,
    c_zuangtm varchar(50) null,
    usercode varchar(20) null,
    n_sample int null,
    d_upid datetime null
)
GO
create table g_billm_Assembling (
    scripno varchar(20) not null,
    iodate datetime null,
    n_id int null,
    d_id datetime null,
    c_mingc varchar(50) null,
    c_miaos varchar(200) null,
    pic_path varchar(200) null
)
GO
create table g_billd_Assembling (
    serino int null,
    scripno varchar(20) not null,
    [type] varchar(20) null,
    code varchar(20) null,
    colorid varchar(20) null,
    flag int null,
    n_id int null,
    d_id datetime null
)
GO
create table g_spdm_img (
    code varchar(20) not null,
    colorid varchar(20) not null,
    c_url varchar(200) null
)
GO
create table r_size (
    groupno varchar(20) null,
    xsize varchar(20) null,
    sizename varchar(50) null,
    d_id datetime null
)
GO
create table ReferencePara (
    paraname varchar(50) null,
    paravalue varchar(200) null
)
GO
-- 服装档案（款式 + 颜色），视图 v_g_spdm 加上图片地址
create table g_spdm (
    code varchar(20) not null,
    codename varchar(50) null,
    groupno varchar(20) null,
    sale decimal(18, 2) null,
    price decimal(18, 2) null,
    ratio decimal(18, 2) null,
    setdate datetime null,
    colorid varchar(20) null,
    colorname varchar(50) null,
    c_xilbh varchar(20) null,
    c_xilmc varchar(50) null,
    c_kuanxbh varchar(20) null,
    c_kuanxmc varchar(50) null,
    c_kuansbh varchar(20) null,
    c_kuansmc varchar(50) null,
    c_fenggbh varchar(20) null,
    c_fenggmc varchar(50) null,
    c_nianfbh varchar(20) null,
    c_nianfmc varchar(50) null,
    c_jijbh varchar(20) null,
    c_jijmc varchar(50) null,
    c_pinpbh varchar(20) null,
    c_mianlbh varchar(20) null,
    c_mianlmc varchar(50) null,
    d_shangsdate datetime null,
    n_status int null,
    d_upid datetime null,
    note varchar(200) null,
    c_zhanting varchar(50) null,
    item1 varchar(50) null,
    item2 varchar(50) null,
    jm varchar(50) null
)
GO
create view v_g_spdm as
select a.code, a.codename, a.groupno, a.sale, a.price, a.ratio, a.setdate, a.colorid, a.colorname,
    a.c_xilbh, a.c_xilmc, a.c_kuanxbh, a.c_kuanxmc, a.c_kuansbh, a.c_kuansmc, a.c_fenggbh, a.c_fenggmc,
    a.c_nianfbh, a.c_nianfmc, a.c_jijbh, a.c_jijmc, a.c_pinpbh, a.c_mianlbh, a.c_mianlmc, a.d_shangsdate,
    a.n_status, a.d_upid, a.note, a.c_zhanting, a.item1, a.item2, b.c_url, a.jm
from g_spdm a left join g_spdm_img b on a.code = b.code and a.colorid = b.colorid
GO
create procedure P_checklogin_pos @usercode varchar(20), @password varchar(50), @shopid varchar(20)
as
select shopid, usercode, username, Tokenid, Tokentime from s_user_pos
where usercode = @usercode and password = @password and shopid = @shopid
GO
create procedure P_checklogin_zgs @usercode varchar(20), @password varchar(50), @shopid varchar(20)
as
select usercode, username, shopid, c_ip1, n_ShowMoney, Tokenid, Tokentime from s_user
where usercode = @usercode and password = @password
GO
create procedure AllOrderQuery @UserCode varchar(20), @ShopID varchar(20), @SKU varchar(20), @QueryType varchar(20)
as
select scripno, shopid, code, colorid, xsize, amount, price, rebate, sale, orgprice, usercode, d_upid from g_meeting
where usercode = @UserCode and shopid = @ShopID and (isnull(@SKU, '') = '' or code = @SKU)
order by code, colorid, xsize
GO
