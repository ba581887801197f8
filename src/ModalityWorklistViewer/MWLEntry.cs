/*
 * MWLEntry holds one worklist row: patient, service request, requested procedure, scheduled step
 * and performed-step fields, mostly as strings, with DateTime copies of the dates. It is filled
 * either from a DataRow whose column names match the worklist query, or from single values through
 * the long constructor and SetValues. MWLList turns each row of a DataTable into an MWLEntry, in
 * table order.
 */
using System;
using System.Collections.Generic;
using System.Data;
namespace ModalityWorklistViewer
{
    public class MWLEntry
    {
        public string PatId { get; set; }
        public string PatientName { get; set; }
        public string PhoneNo { get; set; }
        public string Address { get; set; }
        public string PatientId { get; set; }
        public string PatientBirthDate { get; set; }
        public DateTime PatientBirthDateDT { get; set; }
        public string PatientSex { get; set; }
        public string ServReqId { get; set; }
        public string AccessionNumber { get; set; }
        public string RequestingService { get; set; }
        public string ReferringPhysician { get; set; }
        public string RequestingPhysician { get; set; }
        public string ReqProcId { get; set; }
        public string StudyInstanceUid { get; set; }
        public string ReqProcDesc { get; set; }
        public string RequiredProcedureId { get; set; }
        public string ShedStepId { get; set; }
        public string Modality { get; set; }
        public string ScheduledStationAETitle { get; set; }
        public string StartDate { get; set; }
        public DateTime StartDateDT { get; set; }
        public string PerformingPhysician { get; set; }
        public string StepDescription { get; set; }
        public string StepId { get; set; }


        public string pps_start_datetime { get; set; }
        public string pps_end_datetime { get; set; }
        public DateTime pps_start_datetimeDT { get; set; }
        public DateTime pps_end_datetimeDT { get; set; }
        public string performed_station_ae_title { get; set; }
        public string pps_status { get; set; }
        public string pps_desc { get; set; }
        /// <summary>
        /// Every column read here must exist in the row or the indexer throws. DBNull values become
        /// empty strings through ToString.
        /// </summary>
        public MWLEntry(DataRow dr)
        {
            PatId = dr["patId"].ToString();
            PatientName = dr["patient_name"].ToString();
            PatientId = dr["patient_id"].ToString();
            PhoneNo = dr["phone_number"].ToString();
            Address = dr["address"].ToString();
            // Removing the midnight time text keeps the date part when the value has no time of
            // day; the space that preceded it stays, and other times are left as they are.
            PatientBirthDate = dr["birth_date"].ToString().Replace("00:00:00","");
            PatientSex = dr["sex"].ToString();
            ServReqId = dr["servReqId"].ToString();
            AccessionNumber = dr["accession_number"].ToString();
            ReferringPhysician = dr["referring_physicians_names"].ToString();
            RequestingPhysician = dr["requesting_physician"].ToString();
            RequestingService = dr["requesting_service"].ToString();
            ReqProcId = dr["reqProcId"].ToString();
            StudyInstanceUid = dr["study_instance_uid"].ToString();
            ReqProcDesc = dr["req_proc_desc"].ToString();
            RequiredProcedureId = dr["RPID"].ToString();
            ShedStepId = dr["shedStepId"].ToString();
            Modality = dr["modality"].ToString();
            ScheduledStationAETitle = dr["scheduled_station_ae_title"].ToString();
            // A start exactly at midnight loses its time text the same way; any other start time
            // keeps it.
            StartDate = dr["start_date_time"].ToString().Replace("00:00:00","");
            // One temporary is reused for every parse. TryParse sets it to DateTime.MinValue on
            // failure, so an empty or unreadable string yields MinValue rather than keeping the
            // previous result.
            DateTime tmpDt = new DateTime();
            DateTime.TryParse(StartDate, out tmpDt);
            StartDateDT = tmpDt;
            DateTime.TryParse(PatientBirthDate, out tmpDt);
            PatientBirthDateDT = tmpDt;
            PerformingPhysician = dr["perf_phys_name"].ToString();
            StepDescription = dr["sched_proc_step_desc"].ToString();
            StepId = dr["sched_proc_step_id"].ToString();
            pps_status = dr["pps_status"].ToString();
            pps_desc = dr["pps_desc"].ToString();
            // The performed-step times keep their full text; no midnight text is removed from
            // them.
            pps_start_datetime = dr["pps_start_datetime"].ToString();
            pps_end_datetime = dr["pps_end_datetime"].ToString();
            DateTime.TryParse(pps_start_datetime, out tmpDt);
            pps_start_datetimeDT = tmpDt;
            DateTime.TryParse(pps_end_datetime, out tmpDt);
            pps_end_datetimeDT = tmpDt;
        }
        public MWLEntry(string pPatientName, string pPatientID,string pPhoneNo,string pAddress ,string pAccNo, DateTime pBirthDate, string pSex, string pRequestingService,
           string pPhysicianReferring, string pPhysicianRequesting,
           string pStudyInstanceUID, string pRequestedProcedureDescription, string pModality, string pScheduledStationAETitle, DateTime pStartDate,
           string pPerformingPhysician, string pStepDescription)
        {
            // Leaves the database ids (PatId, ServReqId, ReqProcId, ShedStepId,
            // RequiredProcedureId, StepId) and the string forms of the dates null; only the
            // DateTime forms of the dates are set.
            SetValues(pPatientName, pPatientID, pPhoneNo, pAddress, pAccNo, pBirthDate, pSex, pRequestingService,
               pPhysicianReferring , pPhysicianRequesting, pStudyInstanceUID, pRequestedProcedureDescription, pModality, pScheduledStationAETitle, 
               pStartDate, pPerformingPhysician, pStepDescription);
        }
        public void SetValues(string pPatientName, string pPatientID,string pPhoneNo,string pAddress, string pAccNo, DateTime pBirthDate, string pSex, string pRequestingService,
           string pPhysicianReferring, string pPhysicianRequesting,
           string pStudyInstanceUID, string pRequestedProcedureDescription, string pModality, string pScheduledStationAETitle, DateTime pStartDate,
           string pPerformingPhysician, string pStepDescription)
        {
            // Only the listed fields are overwritten, so an entry loaded from a row keeps its
            // database ids after being edited here.
            PatientName = pPatientName;
            PatientId = pPatientID;
            PhoneNo = pPhoneNo;
            Address = pAddress;
            PatientBirthDateDT = pBirthDate;
            PatientSex = pSex;
            AccessionNumber = pAccNo;
            ReferringPhysician = pPhysicianReferring;
            RequestingPhysician = pPhysicianRequesting;
            RequestingService = pRequestingService;
            StudyInstanceUid = pStudyInstanceUID;
            ReqProcDesc = pRequestedProcedureDescription;
            Modality = pModality;
            ScheduledStationAETitle = pScheduledStationAETitle;
            StartDateDT =pStartDate;
            PerformingPhysician = pPerformingPhysician;
            StepDescription = pStepDescription;
        }
    }

    public class MWLList
    {
        public List<MWLEntry> MWLEntries { get; set; }

        public MWLList(System.Data.DataTable MWL)
        {
            // A null MWL throws below, and a table with no rows gives an empty list.
            MWLEntries = new List<MWLEntry>();
            foreach (DataRow dr in MWL.Rows)
            {
                MWLEntries.Add(new MWLEntry(dr));
            }
        }
    }
}
