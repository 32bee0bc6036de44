-- The tests' ESS, LM and directory data: GCC 100 (LM users 1-3) with the ED subjects 201 and 202 (ESS partners 1 and 2),
-- GCC 110 without any; folder 50 holds GCC 100's EDL limit (product C_TC_P_LC46, uid 7000, approved procedure 500),
-- folder 60 partner 1's drawing limit 7100 (approved procedure 600), folder 70 partner 2's limit 7200 (procedure 700 in process).
INSERT INTO lm.mnozinovy_subjekt VALUES (100, 'G100', 'Skupina Alfa', 'C100', 'CORP', 'A2', 1, 1, 2, 3),
    (110, 'G110', 'Skupina Beta', 'C110', 'CORP', 'B1', 1, NULL, NULL, NULL);
INSERT INTO lm.mnozinovy_subjekt_vazba VALUES (100, 201, 4, 1, '2020-01-01'), (100, 202, 4, 1, '2020-02-01');
INSERT INTO subjectdirectory_apu.ext_essksubject VALUES ('201', 9201), ('202', 9202);
INSERT INTO essrcb.rm_partner VALUES (1, '9201', 'P1', 'Partner Jedna'), (2, '9202', 'P2', 'Partner Dva');
INSERT INTO essrcb.rm_user VALUES (1, 'Jan', 'Lpam'), (2, 'Eva', 'Riskova'), (3, 'Petr', 'Analyst');
INSERT INTO essrcb.rm_userwsid VALUES (1, 501, '2000-01-01', '2999-12-31');
INSERT INTO employeedirectory_apu.ed_employee VALUES (501, 'CZA501');
INSERT INTO essrcb.rm_currencyrate VALUES ('EUR', 25, '2000-01-01', '2999-12-31');

INSERT INTO essrcb.rm_documenttype VALUES (1, 'C_OLI/001'), (2, 'C_NRD/001'), (3, 'C_APPATR/001');
INSERT INTO essrcb.rm_documentitemtype VALUES (1, 'C_LIMIT'), (2, 'C_NRDI');
INSERT INTO essrcb.rm_list VALUES (1, 'PRODUCT', 'C_TC_P_LC46', 'EDL'), (2, 'PRODUCT', 'C_TC_P_LOAN', 'Úvěr'),
    (9, 'C_AA_HEATMAP', 'LOW', 'Nízké riziko');
INSERT INTO essrcb.id_property VALUES (1, 'BOOKING_EXISTINGEUR'), (2, 'BOOKING_CHANGEEUR'), (3, 'BOOKING_NEWEUR'), (4, 'LIMITSECTION');
INSERT INTO essrcb.rm_ratingworld VALUES (1, 'A1', 'A1');

INSERT INTO essrcb.rm_folder VALUES (50, 'F50', 1), (60, 'F60', 1), (70, 'F70', 1);
INSERT INTO essrcb.rm_approvalprocedure VALUES
    (500, 50, 11101, LOCALTIMESTAMP - interval '2 months', LOCALTIMESTAMP - interval '2 months', LOCALTIMESTAMP - interval '1 month'),
    (600, 60, 11101, LOCALTIMESTAMP - interval '2 months', LOCALTIMESTAMP - interval '2 months', LOCALTIMESTAMP - interval '1 month'),
    (700, 70, 11201, LOCALTIMESTAMP - interval '1 month', LOCALTIMESTAMP - interval '1 month', NULL);
INSERT INTO essrcb.id_lmgroup VALUES (10, 100, 50, 500), (11, NULL, 60, 600), (12, NULL, 70, 700);
INSERT INTO essrcb.id_lmgroupmember VALUES (11, 1, 'Y'), (12, 2, 'Y');
INSERT INTO essrcb.rm_document VALUES (1000, 1, 1, 500), (1001, 2, 1, 500), (1002, 3, 1, 500),
    (1100, 1, 1, 600), (1101, 2, 1, 600), (1102, 3, 1, 600), (1200, 1, 1, NULL), (1201, 2, 1, NULL), (1202, 3, 1, NULL);
INSERT INTO essrcb.rm_docinfolder VALUES (50, 1000), (50, 1001), (50, 1002), (60, 1100), (60, 1101), (60, 1102),
    (70, 1200), (70, 1201), (70, 1202);
INSERT INTO essrcb.rm_documentitem VALUES (2000, 1000, 1, 1, 'EDL Alfa'), (2001, 1000, 1, 1, 'RBIGroup Internal limit'),
    (2100, 1100, 1, 1, 'Úvěr P1'), (2101, 1101, 2, 1, 'P1'), (2200, 1200, 1, 1, 'Úvěr P2'), (2201, 1201, 2, 1, 'P2');
INSERT INTO essrcb.rm_documentitemex (iddocumentitem, idpartner, idratingcust) VALUES (2101, 1, 1), (2201, 2, 1);
INSERT INTO essrcb.id_corplimitproperty VALUES
    (2000, 7000, 'EDL Alfa', 1, LOCALTIMESTAMP + interval '1 year', NULL, NULL, 100, 'Podmínky'),
    (2100, 7100, 'Úvěr P1', 2, LOCALTIMESTAMP + interval '1 year', LOCALTIMESTAMP + interval '2 years', NULL, 40, NULL),
    (2200, 7200, 'Úvěr P2', 2, LOCALTIMESTAMP + interval '1 year', LOCALTIMESTAMP + interval '2 years', 30, 60, NULL);
INSERT INTO essrcb.id_corplimitpartnerrel VALUES (2100, 1, 1, NULL, '2000-01-01', '2999-12-31'), (2200, 2, 1, NULL, '2000-01-01', '2999-12-31');
INSERT INTO essrcb.id_value (iddocumentitem, idproperty, numericvalue, stringvalue, validfrom, validto)
SELECT i, p, v, s, '2000-01-01', '2999-12-31' FROM (VALUES (2000, 1, 1000, NULL), (2000, 2, 500, NULL), (2000, 3, 1500, NULL),
    (2001, 1, 10, NULL), (2001, 2, 20, NULL), (2001, 3, 30, NULL),
    (2100, 1, 200, NULL), (2100, 2, 100, NULL), (2100, 3, 300, NULL), (2100, 4, NULL, 'S1'),
    (2200, 1, 0, NULL), (2200, 2, 400, NULL), (2200, 3, 400, NULL), (2200, 4, NULL, 'S2')) AS v(i, p, v, s);
INSERT INTO essrcb.id_arl VALUES (1, 1000, 'RZBgroup', 300, NULL, 200), (2, 1100, 'RZBgroup', 50, 60, NULL);
INSERT INTO essrcb.id_approvalattribute VALUES (1002, 9, LOCALTIMESTAMP + interval '6 months'), (1102, 9, NULL);
