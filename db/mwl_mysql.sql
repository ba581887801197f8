-- The modality worklist database for MySQL (MariaDB here): the four tables that the viewer
-- writes, the list of requested procedure descriptions, the performed steps that the worklist
-- server fills, and the view that the viewer reads.
CREATE TABLE N_PATIENT (
    id INT AUTO_INCREMENT PRIMARY KEY,
    patient_name VARCHAR(64),
    patient_id VARCHAR(64),
    phone_number VARCHAR(32),
    address VARCHAR(255),
    birth_date DATE,
    sex VARCHAR(16)
);

CREATE TABLE SERVICE_REQUEST (
    id INT AUTO_INCREMENT PRIMARY KEY,
    accession_number VARCHAR(16),
    referring_physicians_names VARCHAR(255),
    requesting_physician VARCHAR(64),
    requesting_service VARCHAR(64)
);

CREATE TABLE REQUESTED_PROCEDURE (
    id INT AUTO_INCREMENT PRIMARY KEY,
    req_proc_id VARCHAR(50),
    study_instance_uid VARCHAR(64),
    req_proc_desc VARCHAR(64),
    service_request_id INT,
    patient_internal_id INT
);

CREATE TABLE SCHED_PROC_STEP (
    id INT AUTO_INCREMENT PRIMARY KEY,
    sched_proc_step_id VARCHAR(16),
    modality VARCHAR(16),
    scheduled_station_ae_title VARCHAR(16),
    start_date_time DATETIME,
    end_date_time DATETIME,
    perf_phys_name VARCHAR(64),
    sched_proc_step_desc VARCHAR(64),
    req_proc_id INT
);

CREATE TABLE PERFORMED_PROC_STEP (
    id INT AUTO_INCREMENT PRIMARY KEY,
    sched_step_id INT,
    pps_start_datetime DATETIME,
    pps_end_datetime DATETIME,
    performed_station_ae_title VARCHAR(16),
    pps_status VARCHAR(16),
    pps_desc VARCHAR(64)
);

CREATE TABLE REQUESTED_PROCEDURE_CODES (
    ReqProcCode VARCHAR(16) PRIMARY KEY,
    RequestedProcedureDescription VARCHAR(64)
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
