using System;
using System.Collections.Generic;

using MichelMax.Library.Spread.Serialization;

namespace TestConsoleApp.SpreadReports
{
    /// <summary>
    /// Workbook-level values for the serializer, all given as strings, the Created timestamp
    /// included.
    /// </summary>
    [MMWorkbook(
        Author = "Alex Sample",
        LastAuthor = "Jordan Sample",
        Created = "2017-01-01 00:00:00")]
    public class Report : IDisposable
    {
        #region Fields

        private bool _isDisposed = false;

        private ReportRow _oneRow = null;

        private ReportRow[] _arrayRows = null;

        private List<ReportRow> _listRows = null;

        #endregion

        #region Constructor

        /// <summary>
        /// OneRow and ListRows always start non-null. ArrayRows stays null until it is assigned,
        /// which is why Dispose checks it.
        /// </summary>
        public Report()
        {
            _oneRow = new ReportRow();
            _listRows = new List<ReportRow>();
        }

        #endregion

        #region Properties

        [MMSpreadsheet("Sheet One", 15D)]
        public ReportRow OneRow
        {
            get { return _oneRow; }
            set { _oneRow = value; }
        }

        [MMSpreadsheet("Sheet From Array", 15D)]
        public ReportRow[] ArrayRows
        {
            get { return _arrayRows; }
            set { _arrayRows = value; }
        }

        [MMSpreadsheet("Sheet From List", 15D)]
        public List<ReportRow> ListRows
        {
            get { return _listRows; }
            set { _listRows = value; }
        }

        public bool IsDisposed
        {
            get { return _isDisposed; }
            private set { _isDisposed = value; }
        }
        #endregion

        #region Methods

        /// <summary>
        /// The flag makes repeat calls do nothing. Rows are disposed from the last index to the
        /// first, and null entries are skipped.
        /// </summary>
        public void Dispose()
        {
            if (IsDisposed == false)
            {
                if (OneRow != null)
                {
                    OneRow.Dispose();
                }

                if (_arrayRows != null)
                {
                    for (int _i = _arrayRows.Length - 1; _i >= 0; _i--)
                    {
                        if (_arrayRows[_i] != null)
                        {
                            _arrayRows[_i].Dispose();
                        }
                    }
                }

                if (_listRows != null)
                {
                    for (int _i = _listRows.Count - 1; _i >= 0; _i--)
                    {
                        if (_listRows[_i] != null)
                        {
                            _listRows[_i].Dispose();
                        }
                    }
                }

                GC.ReRegisterForFinalize(this);

                _isDisposed = true;
            }
        }
        #endregion
    }
}
