/*
 * Holds one report line of three values (a string, a date and a decimal) behind plain get/set
 * properties, with a Dispose that marks the row as disposed.
 */
using System;

namespace TestConsoleApp.SpreadReports
{
    public class ReportRow : IDisposable
    {
        #region Fields

        private bool _isDisposed = false;

        private String _colOne = null;

        /// <summary>
        /// An unset row reads back as DateTime.MinValue and 0.00.
        /// </summary>
        private DateTime _colTwo = DateTime.MinValue;

        private Decimal _colThree = 0.00M;

        #endregion

        #region Properties

        public string ColOne
        {
            get { return _colOne; }
            set { _colOne = value; }
        }

        public DateTime ColTwo
        {
            get { return _colTwo; }
            set { _colTwo = value; }
        }

        public decimal ColThree
        {
            get { return _colThree; }
            set { _colThree = value; }
        }

        public bool IsDisposed
        {
            get { return _isDisposed; }
            private set { _isDisposed = value; }
        }
        #endregion

        #region Methods

        /// <summary>
        /// The IsDisposed guard makes repeated calls do nothing after the first. The null check
        /// skips ColOne when it was never set, while the two value fields are always passed.
        /// </summary>
        public void Dispose()
        {
            if (IsDisposed == false)
            {
                if (_colOne != null)
                {
                    GC.ReRegisterForFinalize(_colOne);
                }

                GC.ReRegisterForFinalize(_colTwo);

                GC.ReRegisterForFinalize(_colThree);

                GC.ReRegisterForFinalize(this);

                _isDisposed = true;
            }
        }

        #endregion
    }
}
