using System;

namespace VELRENIA
{
    /// <summary>
    /// Klass för överföring av händelsedata mellan ett VELRENIA-objekt och användaren
    /// </summary>
    public class HandelseEventArgs : EventArgs
    {
        /// <summary>
        /// Ger aktuellt maskinnummer
        /// </summary>
		public int Maskinnr;
        /// <summary>
        /// Ger aktuell maskintillgänglighet
        /// </summary>
        public bool IsMask;
        /// <summary>
        /// Ger aktuell produktionsstatus
        /// </summary>
        public bool IsProd;
        /// <summary>
        /// Ger aktuell alarmstatus
        /// </summary>
        public bool IsAlarm;
        /// <summary>
        /// Ger aktuell delbanksstatus
        /// </summary>
        public bool IsCounter;
        /// <summary>
        /// Ger aktuell MANU-status
        /// </summary>
        public bool IsManu;
        /// <summary>
        /// Ger aktuell WAIT-status
        /// </summary>
        public bool IsWait;
        /// <summary>
        /// Ger aktuell palettstatus
        /// </summary>
        public bool IsPalt;
        /// <summary>
        /// Ger aktuell kontaktstatus
        /// </summary>
        public bool IsVtyg;
        /// <summary>
        /// Ger aktuellt program
        /// </summary>
        public string Program;
        /// <summary>
        /// Ger aktuell händelsetext
        /// </summary>
        public string Text;

        /// <summary>
        /// Konstruerar ett nytt objekt av denna klass
        /// </summary>
        public HandelseEventArgs(int mnr, bool bIsMask, bool bIsProd, bool bIsAlarm, bool bIsCounter, bool bIsManu, bool bIsWait, bool bIsPalt, bool bIsVtyg, string sProgram,	string sText)
        {
            // The nine flags are all bool, so swapping two arguments at a call site still
            // compiles; callers must keep the parameter order.
            Maskinnr = mnr;
            // Flags are stored as passed with no check that they agree, so several, such as IsProd
            // and IsAlarm, may be true together.
            IsMask = bIsMask;
            IsProd = bIsProd;
            IsAlarm = bIsAlarm;
            IsCounter = bIsCounter;
            IsManu = bIsManu;
            IsWait = bIsWait;
            IsPalt = bIsPalt;
            IsVtyg = bIsVtyg;
            // Program and Text are stored as given and may be null.
            Program = sProgram;
            Text = sText;
        }
    }
}
