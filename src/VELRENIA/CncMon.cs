/*
 * Holds the data shapes for watching CNC machines and the worker that runs the watching. Item
 * carries one machine's address, settings and status flags. Modes and the two enums name the
 * operating states in use. MTState is one snapshot of machine values, with a Changed flag per
 * value that ClearChanges resets. MTEvent records a mode period whose start time is turned from
 * UTC into local time. AbortableBackgroundWorker lets a caller stop its running work from outside.
 */
using System;
using System.Net.Sockets;
using System.ComponentModel;
using System.Threading;

namespace VELRENIA
{
	public class CncMon
	{
		/// <summary>
		/// Plain settings and status holder for one machine, with no logic; the status flags are
		/// meant to be set and read by the code that polls the machine.
		/// </summary>
		public class Item
		{
			public string Host;											// Cnc address
			public ushort Port;											// Cnc Port address

			// Configuration settings
			public int MachineNumber;                       			// Machine number
			public bool UseWait;											// Use WAIT condition - Siemens feed hold
			public int WaitTimeout;                         			// Threshold on time in stopped mode to count it as manual or wait
			public string MachineType;
			public double ProdFeedrateOverrideMin;
			public double ProdRapidOverrideMin;
			public string FeedHoldSignal;                               // For external feedhold sensors
			public bool UseOverride;

			// Status and control variables
			public bool ConnectFailed;
			public bool Aborted;
			public bool Startup;
		}

		public class Modes
		{
			public static string Unknown= "?";							// OEE mode definitions
			public static string LPRD = "LPRD";
			public static string PROD = "PROD";
			public static string MANU = "MANU";
			public static string AVBS = "AVBS";
			public static string ALRM = "ALRM";
			public static string WAIT = "WAIT";
			public static string ANTL = "ANTL";
			public static string KTKT = "KTKT";
			public static string MASK = "MASK";
		}


		// MTConnect 

		public enum ExecutionEnum
		{
			Unknown,
			Running,
			Ready,
			Stopped,
			Start,
			FeedHold,
			Interrupted,
			Active,
			OptionalStop,
			ProgramCompleted,
			Reset,
			Wait,
			Unavailable
		}
		public enum ModeEnum
		{
			Unknown,
			Automatic,
			Manual,
			MDI,
			Edit,
			Waiting,
			Handle
		}

		public class MTVar
		{
			public DateTime CreationTimestamp;
			public string Name;
			public string Value;

			public string Variable;
			public string Vartype;

			public MTVar() { }

			/// <summary>
			/// Fills only Variable and Value, so Name and Vartype stay null and CreationTimestamp
			/// keeps DateTime.MinValue.
			/// </summary>
			public MTVar(string variable, string value)
			{
				Variable = variable;
				Value = value;
			}
		}

		public class MTState
		{

			// Latest sequence number that this state consists of
			public long FirstSequence = 0;
			public long LastSequence = 0;
			public long NextSequence = 0;
			public DateTime CreationTimestamp = DateTime.MinValue;

			public DateTime Timestamp;
			public ExecutionEnum Exec;
			public ModeEnum Mode;
			public bool Alarm;
			public string ExecMode;
			public int Partcount;
			public string Program;
			public string SubProgram;
			public double FeedrateOverride;
			public double RapidOverride;
			public double Speed;
			public int ToolNum;
			public string ProgComment;
			public string SubProgComment;
			public bool Availability;

			public string AlarmText;


			// Changed- flags
			public bool ExecModeChanged = false;
			public bool PartcountChanged = false;
			public bool ProgramChanged = false;
			public bool SubProgramChanged = false;
			public bool FeedrateOverrideChanged = false;
			public bool RapidOverrideChanged = false;
			public bool SpeedChanged = false;
			public bool ToolNumChanged = false;
			public bool ProgCommentChanged = false;
			public bool SubProgCommentChanged = false;
			public bool AvailabilityChanged = false;

			public bool Kontakt;

			public int BlockNo;


			/// <summary>
			/// Resets every Changed flag so the next update can mark only the values that differ
			/// from this point on.
			/// </summary>
			public void ClearChanges()
			{
				ExecModeChanged = false;
				PartcountChanged = false;
				ProgramChanged = false;
				SubProgramChanged = false;
				FeedrateOverrideChanged = false;
				RapidOverrideChanged = false;
				SpeedChanged = false;
				ToolNumChanged = false;
				ProgCommentChanged = false;
				SubProgCommentChanged = false;
				AvailabilityChanged = false;
				// Alarm is a value, not a flag, yet it is reset here too, so after this call it
				// reads false until something sets it again.
				Alarm = false;
			}

            /// <summary>
            /// Copies each field, the Changed flags included, so a clone keeps any pending change
            /// marks; strings are shared, not duplicated.
            /// </summary>
            public MTState Clone()
            {
                MTState ret = new MTState();

                ret.FirstSequence = this.FirstSequence;
                ret.LastSequence = this.LastSequence;
                ret.NextSequence = this.NextSequence;
                ret.CreationTimestamp = this.CreationTimestamp;
                ret.Timestamp = this.Timestamp;

                ret.Exec = this.Exec;
                ret.Mode = this.Mode;
                ret.Alarm = this.Alarm;
                ret.AlarmText = this.AlarmText;
                ret.Kontakt = this.Kontakt;
                ret.ExecMode = this.ExecMode;
                ret.Partcount = this.Partcount;
                ret.Program = this.Program;
                ret.SubProgram = this.SubProgram;
                ret.FeedrateOverride = this.FeedrateOverride;
                ret.RapidOverride = this.RapidOverride;
                ret.Speed = this.Speed;
                ret.ToolNum = this.ToolNum;
                ret.ProgComment = this.ProgComment;
                ret.SubProgComment = this.SubProgComment;
                ret.Availability = this.Availability;

                ret.ExecModeChanged = this.ExecModeChanged;
                ret.PartcountChanged = this.PartcountChanged;
                ret.ProgramChanged = this.ProgramChanged;
                ret.SubProgramChanged = this.SubProgramChanged;
                ret.FeedrateOverrideChanged = this.FeedrateOverrideChanged;
                ret.RapidOverrideChanged = this.RapidOverrideChanged;
                ret.SpeedChanged = this.SpeedChanged;
                ret.ToolNumChanged = this.ToolNumChanged;
                ret.ProgCommentChanged = this.ProgCommentChanged;
                ret.SubProgCommentChanged = this.SubProgCommentChanged;
                ret.AvailabilityChanged = AvailabilityChanged;

                ret.BlockNo = this.BlockNo;

                return ret;

            }
		}

		public class MTEvent
		{
			public string Mode;
			public DateTime StartTime;
			public DateTime EndTime;
			public char Action;
			public string Program;
			public string SubProgram;
			public int PartCount;
			public double Feedrate;
			public double Rapid;
			public double Value;
			public long Sequence;

			internal MTState State;
			internal int ToolNum;

			/// <summary>
			/// StartTime is relabelled as UTC whatever its Kind and then turned into local time;
			/// for example, 10:00 passed in a UTC+1 zone is stored as 11:00 local.
			/// </summary>
			public MTEvent(string Mode, DateTime StartTime, char Action = 'S')
			{
				this.Mode = Mode;
				this.StartTime = DateTime.SpecifyKind(StartTime, DateTimeKind.Utc);
				this.StartTime = this.StartTime.ToLocalTime();
				this.Action = Action;
			}

			public MTEvent Clone()
			{
				// The constructor converts StartTime once more, so the start time it sets here is
				// wrong until the next line but one puts it back.
				MTEvent ret = new MTEvent(this.Mode, this.StartTime, this.Action);

				ret.Mode = this.Mode;
				// Restores the stored local time; without this the clone's start would be shifted
				// by the UTC offset a second time, such as 11:00 becoming 12:00 at UTC+1.
				ret.StartTime = this.StartTime;
				ret.EndTime = this.EndTime;
				ret.Action = this.Action;
				ret.Program = this.Program;
				ret.SubProgram = this.SubProgram;
				ret.PartCount = this.PartCount;
				ret.Feedrate = this.Feedrate;
				ret.Rapid = this.Rapid;
				ret.Value = this.Value;
				ret.Sequence = this.Sequence;

				// The same MTState object is shared with the clone, so a change to that state
				// shows in both events.
				ret.State = this.State;
				ret.ToolNum = this.ToolNum;

				return ret;
			}
		}

		/// <summary>
		/// BackgroundWorker class whose worker thread can be aborted.
		/// </summary>
		public class AbortableBackgroundWorker : BackgroundWorker
		{
			private Thread workerThread;
			/// <summary>
			/// This class only ever sets the flag and never clears it, so once Abort has been
			/// called it stays true for the worker's lifetime.
			/// </summary>
			public bool Aborted = false;
 
			protected override void OnDoWork(DoWorkEventArgs e)
			{
				// Records the pool thread running the DoWork handlers so that Abort, called from
				// another thread, knows which thread to stop.
				workerThread = Thread.CurrentThread;
				try
				{
					base.OnDoWork(e);
				}
				catch (ThreadAbortException)
				{
					e.Cancel = true;  //We must set Cancel property to true!
					Thread.ResetAbort(); //Prevents ThreadAbortException propagation
				}
				finally
				{
					// The thread goes back to the pool, so a later Abort must not reach it.
					workerThread = null;
				}
			}

			public void Abort()
			{
				// The flag is set even when no work is running or it has ended; then only the flag
				// changes and no thread is aborted.
				Aborted = true;
				// Read once, because the worker clears the field when its work ends.
				Thread thread = workerThread;
				if (thread != null)
				{
					thread.Abort();
					// Clearing the field means a second Abort call finds null and only sets the
					// flag.
					workerThread = null;
				}
			}
		}
	}
}
