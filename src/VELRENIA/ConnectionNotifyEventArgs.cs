using System;

namespace VELRENIA
{
    /// <summary>
    /// Klass för överföring av databaserad data
    /// </summary>
    public class ConnectionNotifyEventArgs : EventArgs
    {
        /// <summary>
        /// Ger aktuellt maskinnummer
        /// </summary>
        public int Maskinnr;

        /// <summary>
        /// Konstruerar ett nytt objekt av denna klass
        /// </summary>
        public ConnectionNotifyEventArgs(int mnr)
        {
            // Carries nothing but the machine number, so receivers can tell machines apart only by
            // it.
            Maskinnr = mnr;
        }
    }
}
