/*
 * Optional class-level metadata for the workbook's DocumentProperties: Serialize writes Author and
 * LastAuthor as given, and writes Created only when set, after parsing it with DateTime.Parse and
 * the invariant culture, so text that fails to parse makes Serialize throw.
 */
using System;

namespace MichelMax.Library.Spread.Serialization
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MMWorkbookAttribute : Attribute
    {
        #region Fields

        private string _author = null;

        private string _lastAuthor = null;

        private string _created = null;

        #endregion

        #region Properties

        public string Author
        {
            get { return _author; }
            set { _author = value; }
        }

        public string LastAuthor
        {
            get { return _lastAuthor; }
            set { _lastAuthor = value; }
        }

        public string Created
        {
            get { return _created; }
            set { _created = value; }
        }
        #endregion
    }
}
