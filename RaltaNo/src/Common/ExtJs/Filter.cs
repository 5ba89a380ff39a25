/*
 * Holds four independent strings (field, value, type name and comparison) as plain settable
 * properties, with no validation or conversion linking them.
 */
using System;

namespace RaltaNo.Common.ExtJs
{
    /// <summary>
    /// Summary description for Filter
    /// </summary>
    public class Filter
    {
        #region Private variables
        /// <summary>
        /// Each backing field starts as null, so a Filter that is created but never assigned
        /// returns null from every property.
        /// </summary>
        private String _Field;
        private String _Value;
        private String _TypeName;
        private String _Comparison;

        #endregion Private variables

        #region public properties

        /// <summary>
        /// Field
        /// </summary>
        public String Field
        {
            set { _Field = value; }
            get { return _Field; }
        } // Field

        /// <summary>
        /// Value
        /// </summary>
        public String Value
        {
            // Value is stored as the given text and is not parsed according to TypeName here.
            set { _Value = value; }
            get { return _Value; }
        } // Value

        /// <summary>
        /// TypeName
        /// </summary>
        public String TypeName
        {
            set { _TypeName = value; }
            get { return _TypeName; }
        } // TypeName

        /// <summary>
        /// Comparison
        /// </summary>
        public String Comparison
        {
            // Any string is accepted, including null or empty, and nothing here checks it against
            // a fixed set of comparisons.
            set { _Comparison = value; }
            get { return _Comparison; }
        } // Comparison

        #endregion public properties


    }

}
