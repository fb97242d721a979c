/*
 * Marks a property of the serialized type as one worksheet: Name becomes the sheet's ss:Name and
 * is how Deserialize finds the sheet again, while DefaultRowHeight is written on its Table but
 * never read back.
 */
using System;

namespace MichelMax.Library.Spread.Serialization
{
    [AttributeUsage(AttributeTargets.Property)]
    public class MMSpreadsheetAttribute : Attribute
    {
        #region Fields

        private string _name = null;

        private double _defaultRowHeight = 15D;

        #endregion

        #region Constructor

        public MMSpreadsheetAttribute(string Name, double DefaultRowHeight)
        {
            _name = Name;
            _defaultRowHeight = DefaultRowHeight;
        }

        #endregion

        #region Properties

        public string Name
        {
            get { return _name; }
        }

        public double DefaultRowHeight
        {
            get { return _defaultRowHeight; }
        }
        #endregion
    }
}
