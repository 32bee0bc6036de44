-- EDL's own database objects (schema EDL_APU, EDL_SHOW_STATE in ESSRCB and the package EDL_Dispatching_pkg),
-- for the PostgreSQL database "essrcb" that stands in for the Oracle instance. Applied by db/create.sh.
CREATE SCHEMA edl_apu;

-- the audit states of an EDL, from the best to the worst
CREATE TABLE edl_apu.audit_state (
    audit_state_id integer PRIMARY KEY,
    code text NOT NULL
);
INSERT INTO edl_apu.audit_state VALUES (1, 'OK'), (2, 'OUTOFDATE'), (3, 'NOTENOUGHLIMITS'), (4, 'FROZEN');

-- the days the time test ran
CREATE TABLE edl_apu.time_test (
    execute_date timestamp NOT NULL
);

-- VERSION_ID names one EDL across its snapshots
CREATE SEQUENCE edl_apu.limit_version_version_id_seq;

CREATE TABLE edl_apu.limit_version (
    limit_version_id bigserial PRIMARY KEY,
    version_id bigint DEFAULT nextval('edl_apu.limit_version_version_id_seq'),
    version_number integer NOT NULL,
    gcc_id bigint NOT NULL,
    gcc_code text,
    gcc_name text,
    coconut text,
    rating_gcc_actual text,
    rating_arl text,
    lpam_id bigint,
    lpam text,
    lpam_cza text,
    risk_manager_id bigint,
    risk_manager text,
    risk_manager_cza text,
    risk_analyst_id bigint,
    risk_analyst text,
    risk_analyst_cza text,
    limit_uid bigint,
    limit_id bigint,
    limit_name text,
    ess_folder_id bigint,
    folder_code text,
    ess_procedure_id bigint,
    ess_procedure_state_ed_id integer,
    approval_date timestamp,
    next_review_date timestamp,
    availability_date timestamp,
    availability_date_manual boolean NOT NULL,
    inhi_lomo text,
    edl_restrictions_conditions text,
    audit_state_id integer NOT NULL,
    existing_eur numeric,
    existing_czk numeric,
    change_eur numeric,
    change_czk numeric,
    new_eur numeric,
    new_czk numeric,
    amount_manual boolean NOT NULL,
    arl_actual_eur numeric,
    arl_actual_czk numeric,
    edl_arl_manual boolean NOT NULL,
    rbigroup_limit_existing_eur numeric,
    rbigroup_limit_existing_czk numeric,
    rbigroup_limit_change_eur numeric,
    rbigroup_limit_change_czk numeric,
    rbigroup_limit_new_eur numeric,
    rbigroup_limit_new_czk numeric,
    creditpolicy_arl_cap_eur numeric,
    creditpolicy_arl_cap_czk numeric,
    actual_approved_edl_eur numeric,
    actual_approved_edl_czk numeric,
    actual_approved_edlarl_eur numeric,
    actual_approved_edlarl_czk numeric,
    depend_limits_sum_eur numeric,
    depend_limits_sum_czk numeric,
    depend_limits_edlarl_sum_eur numeric,
    depend_limits_edlarl_sum_czk numeric,
    allocapprovedlimit_lpam_eur numeric,
    allocapprovedlimit_lpam_czk numeric,
    allocapprlimit_lpam_edlarl_eur numeric,
    allocapprlimit_lpam_edlarl_czk numeric,
    edl_depend_limit_eur numeric,
    edl_depend_limit_czk numeric,
    edl_depend_limit_edlarl_eur numeric,
    edl_depend_limit_edlarl_czk numeric,
    depend_limit_change_eur numeric,
    depend_limit_change_czk numeric,
    depend_limit_edlarl_change_eur numeric,
    depend_limit_edlarl_change_czk numeric,
    proposed_limit_lpam_eur numeric,
    proposed_limit_lpam_czk numeric,
    proposed_limit_lpam_edlarl_eur numeric,
    proposed_limit_lpam_edlarl_czk numeric,
    depend_limit_new_sum_eur numeric,
    depend_limit_new_sum_czk numeric,
    depend_limit_edlarl_newsum_eur numeric,
    depend_limit_edlarl_newsum_czk numeric,
    missing_edlarl_eur numeric,
    missing_edlarl_czk numeric,
    missing_edlarl_edlarl_eur numeric,
    missing_edlarl_edlarl_czk numeric,
    snapshot_date timestamp,
    snapshot_reason_id integer,
    snapshot_source text
);

CREATE TABLE edl_apu.limit_version_change_state (
    limit_version_change_state_id bigserial PRIMARY KEY,
    limit_version_id bigint NOT NULL REFERENCES edl_apu.limit_version ON DELETE CASCADE,
    change_type_id integer NOT NULL,
    change_date timestamp NOT NULL,
    request_reason_id integer NOT NULL,
    change_source text
);

CREATE TABLE edl_apu.edl_limit_vdrawdown_vrel (
    edl_limit_vdrawdown_vrel_id bigserial PRIMARY KEY,
    limit_version_id bigint NOT NULL REFERENCES edl_apu.limit_version ON DELETE CASCADE,
    cc_gcc_id bigint,
    cc_gcc_name text,
    cc_gcc_code text,
    partner_id bigint,
    coconut text,
    rating_gcc_arl text,
    lpam_id text,
    lpam text,
    lpam_cza text,
    risk_manager_id text,
    risk_manager text,
    risk_manager_cza text,
    risk_analyst_id text,
    risk_analyst text,
    risk_analyst_cza text,
    ess_folder_id bigint,
    ess_procedure_id bigint,
    ess_procedure_state_cc_id integer,
    arl_cap numeric,
    arl_existing_rbigroup numeric,
    existing_rbigroup_limit numeric,
    inhi_lomo text,
    limit_approval_date timestamp,
    next_review_date timestamp
);

CREATE TABLE edl_apu.drawdown_version (
    drawdown_version_id bigserial PRIMARY KEY,
    edl_limit_vdrawdown_vrel_id bigint NOT NULL REFERENCES edl_apu.edl_limit_vdrawdown_vrel ON DELETE CASCADE,
    drawdown_version_state_id integer NOT NULL DEFAULT 1,
    nwu text,
    limit_id bigint,
    limit_uid bigint,
    limit_name text,
    product_name text,
    availability_date timestamp,
    change_eur numeric,
    change_czk numeric,
    existing_eur numeric,
    existing_czk numeric,
    new_eur numeric,
    new_czk numeric,
    new_arl_eur numeric,
    new_arl_czk numeric,
    new_arl_for_edl_eur numeric,
    new_arl_for_edl_czk numeric,
    existing_arl_eur numeric,
    existing_arl_czk numeric,
    existing_arl_for_edl_eur numeric,
    existing_arl_for_edl_czk numeric,
    standpoint_approve_date_exist timestamp,
    standpoint_approve_note_exist text,
    standpoint_editor_id_existing bigint,
    edl_standpoint_existing_id integer,
    standpoint_reply_date_existing timestamp,
    standpoint_replier_exist_id bigint,
    standpoint_approve_date_new timestamp,
    standpoint_approve_note_new text,
    standpoint_editor_id_new bigint,
    edl_standpoint_new_id integer,
    standpoint_reply_date_new timestamp,
    standpoint_replier_new_id bigint
);

CREATE TABLE edl_apu.edl_partner (
    edl_partner_id bigserial PRIMARY KEY,
    drawdown_version_id bigint NOT NULL REFERENCES edl_apu.drawdown_version ON DELETE CASCADE,
    name text,
    rating text,
    coconut text,
    economically_dependent boolean NOT NULL,
    join_date timestamp
);

CREATE TABLE edl_apu.dispatching_queue (
    id_queue bigserial PRIMARY KEY,
    gcc_id bigint NOT NULL,
    request_reason text,
    request_type text,
    request_user text,
    request_date timestamp NOT NULL,
    change_source text,
    ess_folder_id bigint,
    ess_procedure_id bigint,
    ess_limit_uid bigint,
    request_state_id integer NOT NULL,
    last_count_date timestamp,
    count_cnt integer,
    error_msg text
);

-- the semaphores to call, under the guid of the operation that asked for them
CREATE TABLE essrcb.edl_show_state (
    op_guid text NOT NULL,
    action_code text NOT NULL,
    id_object bigint NOT NULL,
    audit_state_id integer
);

CREATE SCHEMA edl_dispatching_pkg;

-- the semaphore of a GCC or a folder: the worst audit state of its current EDL versions (none when it has none)
CREATE PROCEDURE edl_dispatching_pkg.AddShowState(aActionCode text, aIdObject bigint, aGuid text)
LANGUAGE sql AS $$
    INSERT INTO essrcb.edl_show_state (op_guid, action_code, id_object, audit_state_id)
    SELECT aGuid, aActionCode, aIdObject, MAX(l.audit_state_id)
    FROM edl_apu.limit_version l
    WHERE l.snapshot_date IS NULL
    AND CASE aActionCode WHEN 'GCC' THEN l.gcc_id ELSE l.ess_folder_id END = aIdObject;
$$;

-- a request of the GCC in the queue (TIMETEST is not processed, only its semaphore is called) and the GCC's semaphore
CREATE PROCEDURE edl_dispatching_pkg.Enqueue(aIdGCC bigint, aType text, aIdProcedure bigint, aIdFolder bigint, aLimitUID bigint, aReason text, aUser text, aGuid text)
LANGUAGE plpgsql AS $$
BEGIN
    IF aReason <> 'TIMETEST' THEN
        INSERT INTO edl_apu.dispatching_queue (gcc_id, request_reason, request_type, request_user, request_date,
            change_source, ess_procedure_id, ess_folder_id, ess_limit_uid, request_state_id)
        VALUES (aIdGCC, aReason, aType, aUser, LOCALTIMESTAMP,
            COALESCE('LIMIT ' || aLimitUID, 'PROCEDURE ' || aIdProcedure, 'FOLDER ' || aIdFolder, 'GCC ' || aIdGCC),
            aIdProcedure, aIdFolder, aLimitUID, 1);
    END IF;
    CALL edl_dispatching_pkg.AddShowState('GCC', aIdGCC, aGuid);
END $$;

CREATE PROCEDURE edl_dispatching_pkg.SetRequestToQueueGCC(aIdGCC bigint, aIdProcedure bigint, aIdFolder bigint, aLimitUID bigint, aReason text, aUser text, aGuid text)
LANGUAGE sql AS $$
    CALL edl_dispatching_pkg.Enqueue(aIdGCC, 'EDL', aIdProcedure, aIdFolder, aLimitUID, aReason, aUser, aGuid);
$$;

-- the GCC's collaterals
CREATE PROCEDURE edl_dispatching_pkg.SetRequestToQueueCCGCC(aIdGCC bigint, aReason text, aUser text, aGuid text)
LANGUAGE sql AS $$
    CALL edl_dispatching_pkg.Enqueue(aIdGCC, 'CC', NULL, NULL, NULL, aReason, aUser, aGuid);
$$;

-- each GCC whose ED subjects include the partner
CREATE PROCEDURE edl_dispatching_pkg.SetRequestToQueuePartner(aIdPartner bigint, aIdProcedure bigint, aIdFolder bigint, aLimitUID bigint, aReason text, aUser text, aGuid text)
LANGUAGE plpgsql AS $$
DECLARE
    vIdGCC bigint;
BEGIN
    FOR vIdGCC IN
        SELECT DISTINCT V.MNOZINOVY_SUBJEKT_ID
        FROM ESSRCB.RM_PARTNER P
        JOIN SUBJECTDIRECTORY_APU.EXT_ESSKSUBJECT ES ON P.CODE = ES.SUBJECT_ID::text
        JOIN LM.MNOZINOVY_SUBJEKT_VAZBA V ON ES.LOCALCODE = V.ZAKLADNI_SUBJEKT_ID::text
        WHERE P.IDPARTNER = aIdPartner AND V.VAZBA_DUVOD_ID = 4 AND V.STATUS = 1
    LOOP
        CALL edl_dispatching_pkg.Enqueue(vIdGCC, 'EDL', aIdProcedure, aIdFolder, aLimitUID, aReason, aUser, aGuid);
    END LOOP;
END $$;

-- each GCC the LM subject is an ED subject of
CREATE PROCEDURE edl_dispatching_pkg.SetRequestToQueueSubject(aIdSubject bigint, aIdProcedure bigint, aIdFolder bigint, aLimitUID bigint, aReason text, aUser text, aGuid text)
LANGUAGE plpgsql AS $$
DECLARE
    vIdGCC bigint;
BEGIN
    FOR vIdGCC IN
        SELECT DISTINCT V.MNOZINOVY_SUBJEKT_ID FROM LM.MNOZINOVY_SUBJEKT_VAZBA V
        WHERE V.ZAKLADNI_SUBJEKT_ID = aIdSubject AND V.VAZBA_DUVOD_ID = 4 AND V.STATUS = 1
    LOOP
        CALL edl_dispatching_pkg.Enqueue(vIdGCC, 'EDL', aIdProcedure, aIdFolder, aLimitUID, aReason, aUser, aGuid);
    END LOOP;
END $$;

-- the GCC of the folder that holds the rating's document
CREATE PROCEDURE edl_dispatching_pkg.SetRequestToQueueCP(aIdRating bigint, aReason text, aUser text, aGuid text)
LANGUAGE plpgsql AS $$
DECLARE
    vIdGCC bigint;
BEGIN
    FOR vIdGCC IN
        SELECT DISTINCT G.GROUPID FROM ESSRCB.ID_ARL A
        JOIN ESSRCB.RM_DOCINFOLDER DIF ON DIF.IDDOCUMENT = A.IDDOCUMENT
        JOIN ESSRCB.ID_LMGROUP G ON G.IDFOLDER = DIF.IDFOLDER
        WHERE A.IDARL = aIdRating
    LOOP
        CALL edl_dispatching_pkg.Enqueue(vIdGCC, 'EDL', NULL, NULL, NULL, aReason, aUser, aGuid);
    END LOOP;
END $$;

-- the semaphores of the GCC and of its folder after processing
CREATE PROCEDURE edl_dispatching_pkg.SetDependAuditStateGCC(aIdGCC bigint, aIdFolder bigint, aReason text, aGuid text)
LANGUAGE plpgsql AS $$
BEGIN
    CALL edl_dispatching_pkg.AddShowState('GCC', aIdGCC, aGuid);
    IF aIdFolder IS NOT NULL THEN
        CALL edl_dispatching_pkg.AddShowState('FOLDER', aIdFolder, aGuid);
    END IF;
END $$;

-- Frozen (4) marks the current EDL versions of a GCC with a request in error (EdlRequest.REQUEST_STATE_ERROR = 3)
CREATE PROCEDURE edl_dispatching_pkg.CheckFrozenAuditStates()
LANGUAGE sql AS $$
    UPDATE edl_apu.limit_version SET audit_state_id = 4
    WHERE snapshot_date IS NULL
    AND gcc_id IN (SELECT gcc_id FROM edl_apu.dispatching_queue WHERE request_state_id = 3);
$$;

CREATE PROCEDURE edl_dispatching_pkg.SetFrozenAuditState(aGuid text)
LANGUAGE plpgsql AS $$
DECLARE
    vIdGCC bigint;
BEGIN
    CALL edl_dispatching_pkg.CheckFrozenAuditStates();
    FOR vIdGCC IN SELECT DISTINCT gcc_id FROM edl_apu.dispatching_queue WHERE request_state_id = 3
    LOOP
        CALL edl_dispatching_pkg.AddShowState('GCC', vIdGCC, aGuid);
    END LOOP;
END $$;
