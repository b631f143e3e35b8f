using System;

namespace VELRENIA
{
    /// <summary>
    /// Event args för event om innehåll i delbanken uppdaterats
    /// </summary>
    public class DataEventArgs : EventArgs
    {
        /// <summary>
        /// Ger aktuellt maskinnummer
        /// </summary>
        public int Maskinnr;
        /// <summary>
        /// Ger aktuell delbankvariabel
        /// </summary>
        public string Variable;
        /// <summary>
        /// Ger aktuell delbankvärde
        /// </summary>
        public string Value;

        /// <summary>
        /// Konstruerar ett nytt objekt av denna klass
        /// </summary>
        public DataEventArgs(int machineNumber, string variable, string value)
        {
            // Variable and Value are stored as given, with no check for null or empty text, so
            // receivers must handle both.
            Maskinnr = machineNumber;
            Variable = variable;
            Value = value;
        }
    }
}
