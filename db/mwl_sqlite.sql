-- The modality worklist database for SQLite: the four tables that the viewer writes, the list of
-- requested procedure descriptions, the performed steps that the worklist server fills, and the
-- view that the viewer reads.
CREATE TABLE N_PATIENT (
    id INTEGER PRIMARY KEY,
    patient_name TEXT,
    patient_id TEXT,
    phone_number TEXT,
    address TEXT,
    birth_date TEXT,
    sex TEXT
);

CREATE TABLE SERVICE_REQUEST (
    id INTEGER PRIMARY KEY,
    accession_number TEXT,
    referring_physicians_names TEXT,
    requesting_physician TEXT,
    requesting_service TEXT
);

CREATE TABLE REQUESTED_PROCEDURE (
    id INTEGER PRIMARY KEY,
    req_proc_id TEXT,
    study_instance_uid TEXT,
    req_proc_desc TEXT,
    service_request_id INTEGER,
    patient_internal_id INTEGER
);

CREATE TABLE SCHED_PROC_STEP (
    id INTEGER PRIMARY KEY,
    sched_proc_step_id TEXT,
    modality TEXT,
    scheduled_station_ae_title TEXT,
    start_date_time TEXT,
    end_date_time TEXT,
    perf_phys_name TEXT,
    sched_proc_step_desc TEXT,
    req_proc_id INTEGER
);

CREATE TABLE PERFORMED_PROC_STEP (
    id INTEGER PRIMARY KEY,
    sched_step_id INTEGER,
    pps_start_datetime TEXT,
    pps_end_datetime TEXT,
    performed_station_ae_title TEXT,
    pps_status TEXT,
    pps_desc TEXT
);

CREATE TABLE REQUESTED_PROCEDURE_CODES (
    ReqProcCode TEXT PRIMARY KEY,
    RequestedProcedureDescription TEXT
);

INSERT INTO REQUESTED_PROCEDURE_CODES (ReqProcCode, RequestedProcedureDescription) VALUES
    ('CTHEAD', 'CT Head'),
    ('CTCHEST', 'CT Chest'),
    ('MRBRAIN', 'MR Brain'),
    ('MRKNEE', 'MR Knee'),
    ('USABD', 'US Abdomen'),
    ('CRCHEST', 'CR Chest'),
    ('MGSCREEN', 'MG Screening Mammography');

CREATE VIEW WORKLIST_VIEW AS
SELECT p.id AS patId, p.patient_id, p.patient_name, p.birth_date, p.sex, p.phone_number, p.address,
       rp.id AS reqProcId, rp.study_instance_uid, rp.req_proc_desc, rp.req_proc_id AS RPID,
       sr.id AS servReqId, sr.accession_number, sr.referring_physicians_names, sr.requesting_physician,
       sr.requesting_service,
       sps.id AS shedStepId, sps.modality, sps.scheduled_station_ae_title, sps.start_date_time,
       sps.perf_phys_name, sps.sched_proc_step_desc, sps.sched_proc_step_id,
       pps.pps_start_datetime, pps.pps_end_datetime, pps.performed_station_ae_title, pps.pps_status,
       pps.pps_desc
FROM SCHED_PROC_STEP sps
JOIN REQUESTED_PROCEDURE rp ON sps.req_proc_id = rp.id
JOIN SERVICE_REQUEST sr ON rp.service_request_id = sr.id
JOIN N_PATIENT p ON rp.patient_internal_id = p.id
LEFT JOIN PERFORMED_PROC_STEP pps ON pps.sched_step_id = sps.id;
