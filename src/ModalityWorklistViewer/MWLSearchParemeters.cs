/*
 * Holds the filters for a worklist search. The constructor sets each text filter to an empty
 * string, which the search reads as no filter, and turns off both date bounds and the period.
 */
using System;

namespace ModalityWorklistViewer
{
    public class MWLSearchParemeters
    {
        public string PatientName { get; set;}
        public string InternalId { get; set;}
        public string AccessionNumber { get; set;}
        public string Modality { get; set;}
        public string ScheduledStationAETitle { get; set;}
        public string RequestedProcedureDescription { get; set;}
        public SearchPeriod Period { get; set;}
        public bool IsFromDate {get;set;}
        public DateTime FromDate{ get;set;}
        public bool IsToDate{ get;set;}
        public DateTime ToDate { get; set;}
        /// <summary>
        /// Besides empty, the search treats "Everything" as no filter and "Awaiting" as rows with
        /// no performed-step status; any other value must match pps_status exactly.
        /// </summary>
        public string status { get; set; }

        public MWLSearchParemeters()
        {
            PatientName = string.Empty;       
            InternalId = string.Empty;       
            AccessionNumber = string.Empty;       
            Modality = string.Empty;       
            ScheduledStationAETitle = string.Empty;       
            RequestedProcedureDescription = string.Empty;       
            Period = SearchPeriod.None;
            IsFromDate = false;
            IsToDate = false;
            status = string.Empty;
        }


    }
}
