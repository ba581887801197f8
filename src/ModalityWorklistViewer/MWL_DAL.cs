/*
 * Declares the abstract contract each worklist database backend fulfils. It covers inserting,
 * updating and deleting a worklist entry (reporting failure as false plus an error message),
 * listing procedure descriptions, searching the worklist, and formatting dates for SQL.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using HL7MAPPING;
using Microsoft.Win32;

namespace ModalityWorklistViewer
{
    public abstract class MWL_DAL
    {
        public bool ConnectionValid { get; set; }

        protected MWL_DAL() { }

        public abstract bool InsertNewMWLRows(MWLEntry newEntry, bool IsDuplicate, ref string ErrMess);

        public abstract bool UpdateNewMWLRows(MWLEntry updateEntry, ref string ErrMess);

        public abstract bool DeleteMWLEntry(MWLEntry deleteEntry, ref string ErrMess);

        protected abstract string BuildDateToSQL(DateTime dt);

        public abstract List<string> GetProcedureDescriptions();

        public abstract MWLList GetMWLList(MWLSearchParemeters searchParams);
    }
}
