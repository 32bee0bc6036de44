-- Stand-in for the parts of the Oracle instance that are not EDL's own: ESS (schema ESSRCB), LM, the Subject and
-- Employee Directories, with just the tables, view and columns that EDL reads; ESS's packages RM_User_pkg and
-- RM_Partner_pkg; the Oracle built-ins the SQL uses (NVL, DECODE, TRUNC of a date, one-argument TO_CHAR); and the
-- tables of the other stand-ins (currency rates, mail outbox, approval attributes, the Subject Directory's main groups).
CREATE FUNCTION public.nvl(anycompatible, anycompatible) RETURNS anycompatible LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
CREATE FUNCTION public.decode(anycompatible, anycompatible, anycompatible, anycompatible) RETURNS anycompatible LANGUAGE sql IMMUTABLE
    AS 'SELECT CASE WHEN $1 IS NOT DISTINCT FROM $2 THEN $3 ELSE $4 END';
CREATE FUNCTION public.trunc(timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS 'SELECT date_trunc(''day'', $1)';
CREATE FUNCTION public.to_char(anyelement) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT $1::text';

CREATE SCHEMA essrcb;
CREATE SCHEMA lm;
CREATE SCHEMA subjectdirectory_apu;
CREATE SCHEMA employeedirectory_apu;
CREATE SCHEMA rm_user_pkg;
CREATE SCHEMA rm_partner_pkg;

-- LM: the GCCs (sets of subjects) and their members
CREATE TABLE lm.mnozinovy_subjekt (
    subjekt_id bigint PRIMARY KEY, code text, nazev text, coconut_code text, ratingmodel text, approvedrating text,
    status integer, primarycare_lpam bigint, primarycare_rm bigint, primarycare_ra bigint
);
CREATE TABLE lm.mnozinovy_subjekt_vazba (
    mnozinovy_subjekt_id bigint, zakladni_subjekt_id bigint, vazba_duvod_id integer, status integer, created_at timestamp
);

CREATE TABLE subjectdirectory_apu.ext_essksubject (localcode text, subject_id bigint);
CREATE TABLE subjectdirectory_apu.subject_main_group (subject_id text, group_id integer, name text);
CREATE TABLE employeedirectory_apu.ed_employee (employee_id bigint PRIMARY KEY, authname text);

-- ESS
CREATE TABLE essrcb.rm_user (iduser bigint PRIMARY KEY, firstname text, lastname text);
CREATE TABLE essrcb.rm_userwsid (iduser bigint, wsid bigint, validfrom timestamp, validto timestamp);
CREATE TABLE essrcb.rm_partner (idpartner bigint PRIMARY KEY, code text, coconut text, name text);
CREATE TABLE essrcb.rm_folder (idfolder bigint PRIMARY KEY, code text, idfolderstatetype integer);
CREATE TABLE essrcb.rm_approvalprocedure (
    idapprovalprocedure bigint PRIMARY KEY, idfolder bigint, idapprovalproceduretype integer,
    createdat timestamp, dateinsert timestamp, dateapproval timestamp
);
CREATE TABLE essrcb.rm_documenttype (iddocumenttype bigint PRIMARY KEY, code text);
CREATE TABLE essrcb.rm_document (
    iddocument bigint PRIMARY KEY, iddocumenttype bigint, iddocumentstatetype integer,
    idapprovalprocedure bigint -- the procedure that approved the document
);
CREATE TABLE essrcb.rm_docinfolder (idfolder bigint, iddocument bigint);
CREATE TABLE essrcb.rm_documentitemtype (iddocumentitemtype bigint PRIMARY KEY, code text);
CREATE TABLE essrcb.rm_documentitem (
    iddocumentitem bigint PRIMARY KEY, iddocument bigint, iddocumentitemtype bigint, iddocumentitemstatetype integer, name text
);
CREATE TABLE essrcb.rm_documentitemex (
    iddocumentitem bigint, idpartner bigint, idgcc bigint, idratingcust bigint, idratingcustfictional bigint,
    idratingsegment bigint, edlid bigint, idapprovalprocedure bigint
);
CREATE TABLE essrcb.rm_ratingworld (idratingworld bigint PRIMARY KEY, code text, name text);
CREATE TABLE essrcb.rm_ratingsegment (idratingsegment bigint PRIMARY KEY);
CREATE TABLE essrcb.rm_list (idlist bigint PRIMARY KEY, listtype text, code text, name text);
CREATE TABLE essrcb.id_property (idproperty bigint PRIMARY KEY, code text);
CREATE TABLE essrcb.id_value (
    iddocumentitem bigint, idproperty bigint, numericvalue numeric, datevalue timestamp, textvalue text, stringvalue text,
    validfrom timestamp, validto timestamp
);
CREATE TABLE essrcb.id_corplimitproperty (
    iddocumentitem bigint PRIMARY KEY, limit_uid bigint, limitname text, idproduct bigint, availability timestamp,
    maturity timestamp, arlmanual numeric, arlcalculated numeric, exportnotes text
);
CREATE TABLE essrcb.id_corplimitpartnerrel (
    iddocumentitem bigint, idpartner bigint, idcorplimitpartnerreltype integer, idcorpsublimit bigint,
    validfrom timestamp, validto timestamp
);
CREATE TABLE essrcb.id_productcategorytype (idproductcategorytype bigint PRIMARY KEY, code text);
CREATE TABLE essrcb.id_productcategory (
    idproductcategory bigint PRIMARY KEY, idproduct bigint, idproductcategorytype bigint, validfrom timestamp, validto timestamp
);
CREATE TABLE essrcb.id_arl (
    idarl bigint PRIMARY KEY, iddocument bigint, section text, creditpolicy numeric, newarl_man numeric, newarl_aut numeric
);
-- the LM group (GCC) of a folder's procedure and its members
CREATE TABLE essrcb.id_lmgroup (idlmgroup bigint PRIMARY KEY, groupid bigint, idfolder bigint, idapprovalprocedure bigint);
CREATE TABLE essrcb.id_lmgroupmember (idlmgroup bigint, idpartner bigint, financed text);
CREATE TABLE essrcb.rm_tasktype (idtasktype bigint PRIMARY KEY, code text);
CREATE TABLE essrcb.rm_task (idtask bigint PRIMARY KEY, idlimit bigint, idtasktype bigint);

-- the actual (latest) procedure of the folder of each LM group
CREATE VIEW essrcb.v_essfolder_actualproc AS
SELECT G.IDLMGROUP, AP.IDAPPROVALPROCEDURE, AP.IDFOLDER
FROM essrcb.id_lmgroup G
JOIN essrcb.rm_approvalprocedure AP ON AP.IDFOLDER = G.IDFOLDER
WHERE AP.IDAPPROVALPROCEDURE = (SELECT MAX(IDAPPROVALPROCEDURE) FROM essrcb.rm_approvalprocedure
                                WHERE IDFOLDER = G.IDFOLDER AND IDAPPROVALPROCEDURETYPE IN (11101, 11201));

CREATE FUNCTION rm_user_pkg.GetUserFullName(aIdUser bigint) RETURNS text LANGUAGE sql STABLE
    AS 'SELECT firstname || '' '' || lastname FROM essrcb.rm_user WHERE iduser = aIdUser';
CREATE FUNCTION rm_partner_pkg.GetDisplayName(aIdPartner bigint, aFormat text) RETURNS text LANGUAGE sql STABLE
    AS 'SELECT name FROM essrcb.rm_partner WHERE idpartner = aIdPartner';

-- the other stand-ins' tables
CREATE TABLE essrcb.rm_currencyrate (currency text, rate numeric, validfrom timestamp, validto timestamp);
CREATE TABLE essrcb.mail_outbox (idmail bigserial PRIMARY KEY, subject text, body text, recipients text, created timestamp);
CREATE TABLE essrcb.id_approvalattribute (iddocument bigint PRIMARY KEY, industryheatmap bigint, nextreviewdate timestamp);
