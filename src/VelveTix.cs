/*
 * Drives a robot controller over one TCP connection by exchanging RACData XML messages.
 * ConnectAndListen loads a template into SendXML and starts MsgReceiverThread, which accepts one
 * client and then loops: it sends SendXML whenever bDataReadyToSend is set, waits up to 100 ms for
 * input, cuts complete messages out of the received text, and raises the event that matches each
 * MsgType. Every public command first calls AssureEditState to wait until the previous message has
 * gone out. It then writes its fields into the shared SendXML and sets bDataReadyToSend for the
 * thread to pick up. All events are therefore raised on the receive thread, not the caller's
 * thread.
 */
using System;
using System.Collections;
using System.Text;
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Threading;

namespace VelveTix
{
	// **********************************************************

	public class LandaliaCore
	{
		private BackgroundWorker backgroundWorker1;

		// **********************************************************
		private NetworkLogger _logger;
		/// <summary>
		/// Each public command sets this to its own name just before queuing a message, so the send
		/// log entry written by MsgReceiverThread names the command that filled SendXML.
		/// </summary>
		private string _logSource;

		// **********************************************************

		public event UpdatePositionHandler PositionUpdateCallback;
		/// <summary>
		/// These events are raised only by the Fire methods below, which turn the XML text into
		/// numbers. Apart from the one raised by TellMeSomething, all of them run on the receive
		/// thread.
		/// </summary>
		public event UpdateJointsHandler JointsUpdateCallback;
		public event UpdateExtAxesHandler ExtAxesUpdateCallBack;
		public event UpdateFullPositionHandler FullPositionUpdateCallback;
		public event UpdateJointRangeInfoHandler JointRangeInfoCallback;
		public event ConnectionStatusChangeHandler ConnectionStatusCallback;
		public event FrameWasAddedHandler FrameWasAddedCallback;
		public event ForwardKinematicsHandler ForwardKinematicsCallback;
		public event InverseKinematicsHandler InverseKinematicsCallback;
		public event UpdateToolFrameHandler ToolFrameInfoCallback;

		// **********************************************************

		private bool bConnected;
		/// <summary>
		/// Stops the receive thread: both loops in MsgReceiverThread test it on every pass.
		/// AssureEditState also reads it, so callers stop waiting once the thread is gone.
		/// </summary>
		public bool bAbortRcvThread;
		/// <summary>
		/// Hand-off flag between callers and the receive thread. A command sets it once SendXML is
		/// filled; the thread sends the document and clears it. While it is true, AssureEditState
		/// holds back the next command so the queued document is not overwritten before it is sent.
		/// </summary>
		public bool bDataReadyToSend;
		/// <summary>
		/// Latest text written by SetStatus; IsConnected passes it back to callers.
		/// </summary>
		private string sConnectionState = "";

		/// <summary>
		/// True from the moment AssureEditState grants a caller the send buffer until the receive
		/// thread has sent it. Together with bDataReadyToSend, it keeps a second command from
		/// editing SendXML while the first is still being filled.
		/// </summary>
		private bool isInEditMode;

		/// <summary>
		/// Cleared when a MsgType 4 message arrives.
		/// </summary>
		private bool ProgramRunning;
		/// <summary>
		/// Set by AbortRobotProgram. Once it is true, the Fire methods that check it drop their
		/// events, and the receive loop closes the connection at its next shutdown check. The final
		/// disconnect event and message box are also skipped.
		/// </summary>
		private bool shuttingDown = false;

		// **********************************************************

		private double VelocityPct = 5.0;
		/// <summary>
		/// Speed percentages kept between calls. Each Set...Pct method changes one of them and then
		/// writes all six into SendXML, and motion commands copy the pair they need. The initial
		/// values hold until a setter runs.
		/// </summary>
		private double AccelerationPct = 10.0;
		private double JtVelocityPct = 5.0;
		private double JtAccelerationPct = 10.0;
		private double ExtAxesVelocityPct = 10.0;
		private double ExtAxesAccelerationPct = 20.0;

		// **********************************************************

		private System.Threading.Thread RcvThread;
		/// <summary>
		/// The single outgoing document, loaded from RACData.xml. Commands overwrite only the
		/// elements they need, so an element a command does not touch still holds whatever the last
		/// command wrote there.
		/// </summary>
		private System.Xml.XmlDocument SendXML;

		// **********************************************************

		public LandaliaCore()
		{
			// The log goes to NetworkOutputLog.txt at verbose level. The receive thread records
			// every sent document and a few kinds of received message in it.
			_logger = new NetworkLogger("NetworkOutputLog.txt", LogLevel.Verbose);
		}

		// **********************************************************

		public bool TellMeSomething(string something)
		{
			
			// Raises PositionUpdateCallback with fixed values whatever the argument is. For
			// example, "45.5" reaches the handler as 45.5, "5" as status 5 and "18" as turn 18,
			// with motionComplete false.
			FirePositionUpdate("1.1", "2.2", "3.3", "45.5", "90.9058", "180.321", "5", "18", false);

			return true;
		}

		// **********************************************************

		private void FirePositionUpdate(string x, string y, string z, string A, string B, string C, string Status, string Turn, bool motionComplete)
		{
			// Text is parsed with the invariant culture, so '.' is always the decimal separator:
			// "90.9058" becomes 90.9058 on any locale. Status and Turn go through Convert.ToInt32.
			// This method has no shuttingDown check, and a value that fails to parse throws
			// straight to the caller.
			if (PositionUpdateCallback != null)
			{
				PositionUpdateCallback(Convert.ToDouble(x, CultureInfo.InvariantCulture), Convert.ToDouble(y, CultureInfo.InvariantCulture), Convert.ToDouble(z, CultureInfo.InvariantCulture), Convert.ToDouble(A, CultureInfo.InvariantCulture), Convert.ToDouble(B, CultureInfo.InvariantCulture), Convert.ToDouble(C, CultureInfo.InvariantCulture), Convert.ToInt32(Status), Convert.ToInt32(Turn), motionComplete);
			}
		}

		// **********************************************************

		private void FireJointsUpdate(string a1, string a2, string a3, string a4, string a5, string a6, bool motionComplete)
		{
			// Converts the six joint strings in the same way as FirePositionUpdate and passes
			// motionComplete through unchanged. There is no shuttingDown check here.
			if (JointsUpdateCallback != null)
			{
				JointsUpdateCallback(Convert.ToDouble(a1, CultureInfo.InvariantCulture), Convert.ToDouble(a2, CultureInfo.InvariantCulture), Convert.ToDouble(a3, CultureInfo.InvariantCulture), Convert.ToDouble(a4, CultureInfo.InvariantCulture), Convert.ToDouble(a5, CultureInfo.InvariantCulture), Convert.ToDouble(a6, CultureInfo.InvariantCulture), motionComplete);
			}
		}

		/// <summary>
		/// The receive loop calls this for MsgType 1, 2 and 3 right after FireFullPositionUpdate,
		/// with the same motionComplete flag. It has no shuttingDown check of its own, unlike the
		/// full position event just before it.
		/// </summary>
		private void FireExtAxesUpdate(string e1, string e2, string e3, string e4, string e5, string e6, bool motionComplete)
		{
			if (ExtAxesUpdateCallBack != null)
			{
				ExtAxesUpdateCallBack(Convert.ToDouble(e1, CultureInfo.InvariantCulture), Convert.ToDouble(e2, CultureInfo.InvariantCulture), Convert.ToDouble(e3, CultureInfo.InvariantCulture), Convert.ToDouble(e4, CultureInfo.InvariantCulture), Convert.ToDouble(e5, CultureInfo.InvariantCulture), Convert.ToDouble(e6, CultureInfo.InvariantCulture), motionComplete);
			}
		}

		// **********************************************************

		private void FireFrameWasAddedUpdate()
		{
			// Once AbortRobotProgram has started shutdown, FrameWasAddedCallback is no longer
			// raised. The receive loop calls this for MsgType 26.
			if (shuttingDown) return;
			if (FrameWasAddedCallback != null)
			{
				FrameWasAddedCallback();
			}
		}

		// **********************************************************

		private void FireFullPositionUpdate(string a1, string a2, string a3, string a4, string a5, string a6, string x, string y, string z, string A, string B, string C, string Status, string Turn, bool motionComplete)
		{
			// The handler gets the six joints first, then the Cartesian pose, status, turn and
			// motionComplete, in this method's parameter order. MsgType 2 passes motionComplete
			// true; types 1 and 3 pass false.
			if (shuttingDown) return;
			if (FullPositionUpdateCallback != null)
			{
				FullPositionUpdateCallback(Convert.ToDouble(a1, CultureInfo.InvariantCulture), Convert.ToDouble(a2, CultureInfo.InvariantCulture), Convert.ToDouble(a3, CultureInfo.InvariantCulture), Convert.ToDouble(a4, CultureInfo.InvariantCulture), Convert.ToDouble(a5, CultureInfo.InvariantCulture), Convert.ToDouble(a6, CultureInfo.InvariantCulture),
										   Convert.ToDouble(x, CultureInfo.InvariantCulture), Convert.ToDouble(y, CultureInfo.InvariantCulture), Convert.ToDouble(z, CultureInfo.InvariantCulture), Convert.ToDouble(A, CultureInfo.InvariantCulture), Convert.ToDouble(B, CultureInfo.InvariantCulture), Convert.ToDouble(C, CultureInfo.InvariantCulture), Convert.ToInt32(Status), Convert.ToInt32(Turn), motionComplete);
			}
		}

		// **********************************************************

		private void FireJointRangeUpdate(string a1, string a2, string a3, string a4, string a5, string a6, string x, string y, string z, string A, string B, string C,
										  string e1, string e2, string e3, string e4, string e5, string e6,
										  string VelocityPct, string AccelerationPct, string JtVelocityPct,
										  string JtAccelerationPct, string ExAxisVelocityPct, string ExAxisAccelerationPct)
		{
			// The handler's argument order differs from this method's: Cartesian x to C come
			// first, then joints a1 to a6, then the six external axes and the six speed
			// percentages. The speed parameters hide the class fields of the same names, so
			// receiving this message does not change the stored speeds.
			if (shuttingDown) return;
			if (JointRangeInfoCallback != null)
			{
				JointRangeInfoCallback(
					Convert.ToDouble(x, CultureInfo.InvariantCulture), Convert.ToDouble(y, CultureInfo.InvariantCulture), Convert.ToDouble(z, CultureInfo.InvariantCulture), Convert.ToDouble(A, CultureInfo.InvariantCulture), Convert.ToDouble(B, CultureInfo.InvariantCulture), Convert.ToDouble(C, CultureInfo.InvariantCulture),
					Convert.ToDouble(a1, CultureInfo.InvariantCulture), Convert.ToDouble(a2, CultureInfo.InvariantCulture), Convert.ToDouble(a3, CultureInfo.InvariantCulture), Convert.ToDouble(a4, CultureInfo.InvariantCulture), Convert.ToDouble(a5, CultureInfo.InvariantCulture), Convert.ToDouble(a6, CultureInfo.InvariantCulture),
					Convert.ToDouble(e1, CultureInfo.InvariantCulture), Convert.ToDouble(e2, CultureInfo.InvariantCulture), Convert.ToDouble(e3, CultureInfo.InvariantCulture), Convert.ToDouble(e4, CultureInfo.InvariantCulture), Convert.ToDouble(e5, CultureInfo.InvariantCulture), Convert.ToDouble(e6, CultureInfo.InvariantCulture),
					Convert.ToDouble(VelocityPct, CultureInfo.InvariantCulture), Convert.ToDouble(AccelerationPct, CultureInfo.InvariantCulture), Convert.ToDouble(JtVelocityPct, CultureInfo.InvariantCulture),
					Convert.ToDouble(JtAccelerationPct, CultureInfo.InvariantCulture), Convert.ToDouble(ExAxisVelocityPct, CultureInfo.InvariantCulture), Convert.ToDouble(ExAxisAccelerationPct, CultureInfo.InvariantCulture));
			}
		}

		// **********************************************************

		private void FireForwardKinematicsUpdate(string x, string y, string z, string A, string B, string C, string Status, string Turn)
		{
			// Raised for MsgType 14's partner, MsgType 13, the same type DoForwardKinematics
			// sends. It carries a pose plus status and turn, with no joints.
			if (shuttingDown) return;
			if (ForwardKinematicsCallback != null)
			{
				ForwardKinematicsCallback(Convert.ToDouble(x, CultureInfo.InvariantCulture), Convert.ToDouble(y, CultureInfo.InvariantCulture), Convert.ToDouble(z, CultureInfo.InvariantCulture), Convert.ToDouble(A, CultureInfo.InvariantCulture), Convert.ToDouble(B, CultureInfo.InvariantCulture), Convert.ToDouble(C, CultureInfo.InvariantCulture), Convert.ToInt32(Status), Convert.ToInt32(Turn));
			}
		}

		// **********************************************************

		private void FireInverseKinematicsUpdate(string a1, string a2, string a3, string a4, string a5, string a6)
		{
			// Raised for MsgType 14, the same type DoInverseKinematics sends. Only the six A
			// values are passed on.
			if (shuttingDown) return;
			if (InverseKinematicsCallback != null)
			{
				InverseKinematicsCallback(Convert.ToDouble(a1, CultureInfo.InvariantCulture), Convert.ToDouble(a2, CultureInfo.InvariantCulture), Convert.ToDouble(a3, CultureInfo.InvariantCulture), Convert.ToDouble(a4, CultureInfo.InvariantCulture), Convert.ToDouble(a5, CultureInfo.InvariantCulture), Convert.ToDouble(a6, CultureInfo.InvariantCulture));
			}
		}

		// **********************************************************

		private void FireToolFrameUpdate(string x, string y, string z, string A, string B, string C, string a1, string a2, string a3, string a4, string a5, string a6)
		{
			// Raised for MsgType 15, the same type GetRobotTCPFrameInRobotFlangeFrame sends. The
			// handler gets the six pose values first and then the six A values.
			if (shuttingDown) return;
			if (ToolFrameInfoCallback != null)
			{
				ToolFrameInfoCallback(Convert.ToDouble(x, CultureInfo.InvariantCulture), Convert.ToDouble(y, CultureInfo.InvariantCulture), Convert.ToDouble(z, CultureInfo.InvariantCulture), Convert.ToDouble(A, CultureInfo.InvariantCulture), Convert.ToDouble(B, CultureInfo.InvariantCulture), Convert.ToDouble(C, CultureInfo.InvariantCulture), 
					Convert.ToDouble(a1, CultureInfo.InvariantCulture), Convert.ToDouble(a2, CultureInfo.InvariantCulture), Convert.ToDouble(a3, CultureInfo.InvariantCulture), Convert.ToDouble(a4, CultureInfo.InvariantCulture), Convert.ToDouble(a5, CultureInfo.InvariantCulture), Convert.ToDouble(a6, CultureInfo.InvariantCulture));
			}
		}

		// **********************************************************

		private void FireConnectionStatusUpdate(bool connected)
		{
			// In this class the event is only ever raised with false, when the receive thread ends
			// or loses the connection. Nothing here raises it with true when a client connects.
			if (ConnectionStatusCallback != null)
			{
				ConnectionStatusCallback(connected);
			}
		}

		// **********************************************************

		public void ConnectAndListen()
		{
			// Resets both flags so a new receive thread will run its loops. Every command later
			// indexes element [0] of tags in this template, so commands work only if the load
			// succeeds. On failure a message box shows the error and startup carries on.
			bConnected = false;
			bAbortRcvThread = false;
			SendXML = new XmlDocument();
			SendXML.PreserveWhitespace = true;

			try
			{
				// The path is relative, so the file is resolved against the process's current
				// directory at the time of the call.
				SendXML.Load(".\\RACData.xml");
			}
			catch (XmlException e)
			{
				MessageBox.Show(string.Format("Exception Loading RACData, {0}", e.Message));
			}
			catch (Exception e)
			{
				MessageBox.Show(string.Format("Exception Loading RACData, {0}", e.Message));
			}


			// The receive thread starts before any client is connected. A command issued before
			// then stays queued in SendXML, and any further command waits in AssureEditState until
			// the connection exists and the first one has been sent. The thread is a default
			// foreground thread, so it keeps the process alive until it returns.
			RcvThread = new Thread(MsgReceiverThread);
			RcvThread.Start();

			backgroundWorker1 = new BackgroundWorker();

			backgroundWorker1.RunWorkerAsync();
		}

		// *********************************************
		//
		// Set the connection state
		//
		// *********************************************

		private void SetStatus(string text)
		{
			// The receive thread reports each stage of its progress only through this text, which
			// IsConnected hands out.
			lock (sConnectionState)
			{
				sConnectionState = text;
			}
		}

		// *********************************************
		//
		// Is the client connected / disconnected
		//
		// *********************************************

		public bool IsConnected(ref string state)
		{
			// Returns whether a client socket was accepted and not yet lost, and passes the latest
			// status text back through state.
			state = sConnectionState;
			return bConnected;
		}

		// *********************************************
		//
		// Abort robot program
		//
		// *********************************************

		public void AbortRobotProgram()
		{
			// Waits for any queued document to go out before editing SendXML. shuttingDown is set
			// before bAbortRcvThread is checked, so events stay suppressed even if the thread is
			// already ending.
			AssureEditState();
			_logSource = "AbortRobotProgram";

			shuttingDown = true;

			if (bAbortRcvThread)
			{
				// already terminating
				return;
			}


			XmlNodeList MsgTypeList = SendXML.GetElementsByTagName("MsgType");
			// Only the type is changed; the other elements keep the values left by earlier
			// commands.
			MsgTypeList[0].InnerText = "6"; // Abort program 

			bDataReadyToSend = true;
		}



		// *********************************************
		//
		// Send Recieve Thread
		//
		// *********************************************

		private void MsgReceiverThread()
		{
			// The thread has two phases. First it waits for one client on a non-blocking listener.
			// Then it serves only that client, sending queued documents and parsing replies, until
			// it is told to stop, the peer disconnects, or a socket error other than WouldBlock
			// occurs.
			SetStatus("Initializing connection...");

			Socket sListener;
			Socket sHandler = null;
			byte[] ByteBuffer = new byte[1024];
			IPEndPoint ipAddr;

			try
			{
				// Listens on every IPv4 interface at this fixed port. The controller connects to
				// this side as the client.
				int port = 6008;
				ipAddr = new IPEndPoint(IPAddress.Any, port);

				sListener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			}
			catch (Exception e)
			{
				SetStatus("Server Thread failed to create listener socket.  Error: " + e.Message);
				return;
			}

			try
			{
				sListener.Bind(ipAddr);
				// A backlog of one. The listener is non-blocking, so Accept below returns at once
				// and the loop can keep checking bAbortRcvThread.
				sListener.Listen(1);
				sListener.Blocking = false;
			}
			catch (Exception e)
			{
				SetStatus("Server Thread failed to create socket.  Error: " + e.Message);

				if (sListener != null)
				{
					sListener.Close();
				}

				return;
			}

			// Polls Accept until a client connects or a stop is requested. With a non-blocking
			// listener this loop retries without sleeping between attempts.
			while ((bAbortRcvThread == false) && (bConnected == false))
			{
				try
				{
					sHandler = sListener.Accept();

					if (sHandler == null)
					{
						SetStatus("Error establishing connection (1).  Server Terminated.");
						sListener.Close();
						return;
					}

					// A handle that is not connected ends the thread with the listener closed,
					// just like a null handle.
					if (sHandler.Connected == false)
					{
						SetStatus("Error establishing connection (2).  Server Terminated.");
						sListener.Close();
						return;
					}

					SetStatus("Handler Socket Connected");
					bConnected = true;
				}
				catch (SocketException e)
				{
					// WouldBlock only means no client is waiting yet, so the loop tries again. Any
					// other socket error closes both sockets and ends the thread.
					if (e.ErrorCode == (int)SocketError.WouldBlock)
					{
						// nothing, this is ok
					}

					else
					{
						SetStatus("Server Thread failed to create socket.  Error: " + e.Message);

						if (sListener != null)
						{
							sListener.Close();
						}

						if (sHandler != null)
						{
							sHandler.Close();
						}

						return;
					}
				}
				catch (Exception e)
				{
					SetStatus("Server Thread failed to create socket.  Error: " + e.Message);

					if (sListener != null)
					{
						sListener.Close();
					}

					if (sHandler != null)
					{
						sHandler.Close();
					}

					return;
				}
			}



			// A stop was requested before any client connected. Both sockets are closed and no
			// disconnect event is raised.
			if (bAbortRcvThread == true)
			{
				SetStatus("Server Thread terminated by user.");
				bAbortRcvThread = true;

				if (sListener != null)
				{
					sListener.Close();
				}

				if (sHandler != null)
				{
					sHandler.Close();
				}

				return;
			}

			SetStatus("Connection established.");

			// The listener is closed once a client is accepted, so each ConnectAndListen call
			// serves one connection only.
			sListener.Close();

			// Received text not yet used. One message can arrive over several reads, and one read
			// can carry more than one message.
			string accumString = null;

			string topString = null;
			string trailString = null;

			// Frame markers: a message is everything from the first cmdStart through the first
			// cmdEnd that follows it.
			const string cmdEnd = "</RACData>";
			const string cmdStart = "<RACData>";

			// Reused on every pass as the read list for Socket.Select, which removes the socket
			// from the list when nothing arrived.
			ArrayList ReadList = new ArrayList();

			while (bAbortRcvThread == false)
			{
				try
				{
					// Sending happens on this thread at the top of each pass, so a queued command
					// goes out within about one 100 ms wait. The whole document is trimmed and
					// sent as ASCII, with no length prefix. Clearing both flags afterwards lets
					// AssureEditState grant the buffer to the next command.
					if (bDataReadyToSend)
					{
						string strSend = SendXML.InnerXml;
						strSend = strSend.Trim();
						_logger.LogInfo("Send " + _logSource + " to Robot", strSend);
						byte[] msg = System.Text.Encoding.ASCII.GetBytes(strSend);
						sHandler.Send(msg, 0, msg.Length, SocketFlags.None);
						isInEditMode = false;
						bDataReadyToSend = false;
					}

					ReadList.Clear();
					ReadList.Add(sHandler);

					// wait for up to 100 milliseconds for data
					Socket.Select(ReadList, null, null, 100000);

					// Select takes its timeout in microseconds, so 100000 is 100 ms. After a
					// timeout on a live connection, the loop waits again unless accumString
					// already holds an end tag. That happens when one read delivered two messages:
					// the second is then parsed here without any new data.
					if (ReadList.Count != 1)
					{
						// timed out, but no data
						if (sHandler.Connected)
						{
							if (accumString.IndexOf(cmdEnd) == -1)
							{
								continue;
							}

							// treat timeout as completed message
						}
						else
						{
							// the RAC disconnected
							this.bAbortRcvThread = true;
							this.FireConnectionStatusUpdate(false);
							break;
						}
					}

					// after a timeout there is nothing to receive: handle the message already read
					int count = (ReadList.Count == 1) ? sHandler.Receive(ByteBuffer) : -1;

					// count is -1 after a timeout, so nothing is appended below. Receive returns 0
					// only when the peer has closed its side, which ends the loop.
					if (count == 0)
					{
						// the RAC disconnected
						this.bAbortRcvThread = true;
						this.FireConnectionStatusUpdate(false);
						break;
					}

					// Checked after the read, so once shutdown has begun the data just read is
					// dropped and the connection is closed.
					if (shuttingDown)
					{
						this.bAbortRcvThread = true;
						this.FireConnectionStatusUpdate(false);
						break;
					}

					if (count > 0)
					{
						// Decoded as ASCII to match the send side, at most 1024 bytes per pass.
						accumString += System.Text.Encoding.ASCII.GetString(ByteBuffer, 0, count);
					}

					// Both searches cover the whole buffer. Only the first message is handled on
					// this pass; anything after it stays in accumString for the next pass.
					int CmdStartPos = accumString.IndexOf(cmdStart);
					int CmdEndPos = accumString.IndexOf(cmdEnd);

					if (CmdEndPos == -1)
					{
						// have not received end of message, keep reading
						continue;
					}

					CmdEndPos += cmdEnd.Length;

					// There is an end tag but no start tag anywhere, so everything up to and
					// including the end tag is thrown away. For example, "xx</RACData>rest" leaves
					// only "rest".
					if (CmdStartPos == -1)
					{
						// something is wrong.  discard this string and keep reading
						accumString = accumString.Substring(CmdEndPos);
						continue;
					}

					// Worked example: for "xx<RACData><MsgType>4</MsgType></RACData>yy",
					// CmdStartPos is 2 and the end tag begins at 31, so CmdEndPos becomes 41.
					// After cutting at 2, CmdEndPos becomes 39, topString is the 39-character
					// message and trailString is "yy".
					accumString = accumString.Substring(CmdStartPos);
					CmdEndPos -= CmdStartPos;

					trailString = accumString.Substring(CmdEndPos);
					topString = accumString.Substring(0, CmdEndPos);

					// A null XmlResolver means no external resources are fetched during parsing.
					// Setting InnerXml throws on malformed text before accumString is replaced,
					// and the general catch then clears accumString.
					XmlDocument RcvXML = new XmlDocument();
					RcvXML.XmlResolver = null;
					RcvXML.InnerXml = topString;
					accumString = trailString;

					// Every tag is looked up whatever the type. Each case reads element [0] of the
					// lists it uses, so a tag missing for that type throws into the general catch,
					// which also throws away any text still buffered.
					XmlNodeList MsgTypeList = RcvXML.GetElementsByTagName("MsgType");
					XmlNodeList ProgNumList = RcvXML.GetElementsByTagName("ProgNum");
					XmlNodeList InspectionIndexList = RcvXML.GetElementsByTagName("InspectionIndex");
					XmlNodeList PositionList = RcvXML.GetElementsByTagName("Position");
					XmlNodeList XList = RcvXML.GetElementsByTagName("XPos");
					XmlNodeList YList = RcvXML.GetElementsByTagName("YPos");
					XmlNodeList ZList = RcvXML.GetElementsByTagName("ZPos");
					XmlNodeList AList = RcvXML.GetElementsByTagName("APos");
					XmlNodeList BList = RcvXML.GetElementsByTagName("BPos");
					XmlNodeList CList = RcvXML.GetElementsByTagName("CPos");
					XmlNodeList ClosureList = RcvXML.GetElementsByTagName("Closure");
					XmlNodeList StatusList = RcvXML.GetElementsByTagName("Status");
					XmlNodeList TurnList = RcvXML.GetElementsByTagName("Turn");
					XmlNodeList JointList = RcvXML.GetElementsByTagName("Joints");
					XmlNodeList A1List = RcvXML.GetElementsByTagName("A1");
					XmlNodeList A2List = RcvXML.GetElementsByTagName("A2");
					XmlNodeList A3List = RcvXML.GetElementsByTagName("A3");
					XmlNodeList A4List = RcvXML.GetElementsByTagName("A4");
					XmlNodeList A5List = RcvXML.GetElementsByTagName("A5");
					XmlNodeList A6List = RcvXML.GetElementsByTagName("A6");
					XmlNodeList ExternalAxesList = RcvXML.GetElementsByTagName("ExternalAxes");
					XmlNodeList Ex1 = RcvXML.GetElementsByTagName("Ex1");
					XmlNodeList Ex2 = RcvXML.GetElementsByTagName("Ex2");
					XmlNodeList Ex3 = RcvXML.GetElementsByTagName("Ex3");
					XmlNodeList Ex4 = RcvXML.GetElementsByTagName("Ex4");
					XmlNodeList Ex5 = RcvXML.GetElementsByTagName("Ex5");
					XmlNodeList Ex6 = RcvXML.GetElementsByTagName("Ex6");
					XmlNodeList VelocityList = RcvXML.GetElementsByTagName("Velocity");
					XmlNodeList AccelerationList = RcvXML.GetElementsByTagName("Acceleration");
					XmlNodeList JtVelocityList = RcvXML.GetElementsByTagName("JtVelocity");
					XmlNodeList JtAccelerationList = RcvXML.GetElementsByTagName("JtAcceleration");
					XmlNodeList ExAxisVelocityList = RcvXML.GetElementsByTagName("ExAxisVelocity");
					XmlNodeList ExAxisAccelerationList = RcvXML.GetElementsByTagName("ExAxisAcceleration");
					XmlNodeList AtHomeList = RcvXML.GetElementsByTagName("AtHome");
					XmlNodeList AtStartList = RcvXML.GetElementsByTagName("AtStart");
					XmlNodeList ErrorList = RcvXML.GetElementsByTagName("Error");

					XmlNodeList MsgCount = RcvXML.GetElementsByTagName("MsgCount");

					// int.Parse of the first MsgType picks the handler. Types 0 and 5 to 11 are
					// ignored on purpose, and any type not listed falls through with no action.
					switch (int.Parse(MsgTypeList[0].InnerText))
					{
						// Type 1 delivers a position with motionComplete false and sets a ready
						// status.
						case 1:
							this.FireFullPositionUpdate(
								A1List[0].InnerText, A2List[0].InnerText, A3List[0].InnerText, A4List[0].InnerText, A5List[0].InnerText, A6List[0].InnerText,
								XList[0].InnerText, YList[0].InnerText, ZList[0].InnerText, AList[0].InnerText, BList[0].InnerText, CList[0].InnerText, StatusList[0].InnerText, TurnList[0].InnerText,
								false);

							this.FireExtAxesUpdate(Ex1[0].InnerText, Ex2[0].InnerText, Ex3[0].InnerText, Ex4[0].InnerText, Ex5[0].InnerText, Ex6[0].InnerText, false);

							SetStatus("Program is ready for execution.");

							break;

						// Type 2 delivers the same data as type 1 but with motionComplete true,
						// for both the full position and the external axes, and logs it.
						case 2:
							this.FireFullPositionUpdate(
								A1List[0].InnerText, A2List[0].InnerText, A3List[0].InnerText, A4List[0].InnerText, A5List[0].InnerText, A6List[0].InnerText,
								XList[0].InnerText, YList[0].InnerText, ZList[0].InnerText, AList[0].InnerText, BList[0].InnerText, CList[0].InnerText, StatusList[0].InnerText, TurnList[0].InnerText,
								true);
							this.FireExtAxesUpdate(Ex1[0].InnerText, Ex2[0].InnerText, Ex3[0].InnerText, Ex4[0].InnerText, Ex5[0].InnerText, Ex6[0].InnerText, true);
							_logger.LogInfo("Receiving from Robot", "motionComplete");
							break;

						// Type 3 is the reply to the MsgType 3 read requests: the same position
						// data with motionComplete false.
						case 3:
							this.FireFullPositionUpdate(
								A1List[0].InnerText, A2List[0].InnerText, A3List[0].InnerText, A4List[0].InnerText, A5List[0].InnerText, A6List[0].InnerText,
								XList[0].InnerText, YList[0].InnerText, ZList[0].InnerText, AList[0].InnerText, BList[0].InnerText, CList[0].InnerText, StatusList[0].InnerText, TurnList[0].InnerText,
								false);
							this.FireExtAxesUpdate(Ex1[0].InnerText, Ex2[0].InnerText, Ex3[0].InnerText, Ex4[0].InnerText, Ex5[0].InnerText, Ex6[0].InnerText, false);
							_logger.LogInfo("Receiving from Robot", "statusUpdate");
							break;

						// Type 4 only clears the running flag and raises no event.
						case 4:
							this.ProgramRunning = false;
							break;

						case 12: // Robot Joint Range

							// This message fills all 24 values, so every one of these tags must be
							// present or the message is dropped in the general catch.
							this.FireJointRangeUpdate(A1List[0].InnerText, A2List[0].InnerText, A3List[0].InnerText, A4List[0].InnerText, A5List[0].InnerText, A6List[0].InnerText,
								XList[0].InnerText, YList[0].InnerText, ZList[0].InnerText, AList[0].InnerText, BList[0].InnerText, CList[0].InnerText,
								Ex1[0].InnerText, Ex2[0].InnerText, Ex3[0].InnerText, Ex4[0].InnerText, Ex5[0].InnerText, Ex6[0].InnerText,
								VelocityList[0].InnerText, AccelerationList[0].InnerText, JtVelocityList[0].InnerText,
								JtAccelerationList[0].InnerText, ExAxisVelocityList[0].InnerText, ExAxisAccelerationList[0].InnerText);

							SetStatus("Joint Range Info has been retrieved.");
							break;

						case 13: // Forward Kinematics
							this.FireForwardKinematicsUpdate(XList[0].InnerText, YList[0].InnerText, ZList[0].InnerText, AList[0].InnerText, BList[0].InnerText, CList[0].InnerText, StatusList[0].InnerText, TurnList[0].InnerText);
							break;

						case 14: // Get Joints
							this.FireInverseKinematicsUpdate(A1List[0].InnerText, A2List[0].InnerText, A3List[0].InnerText, A4List[0].InnerText, A5List[0].InnerText, A6List[0].InnerText);
							break;

						case 15: // Get Tool Frame In Flange Frame
							this.FireToolFrameUpdate(XList[0].InnerText, YList[0].InnerText, ZList[0].InnerText, AList[0].InnerText, BList[0].InnerText, CList[0].InnerText, 
								A1List[0].InnerText, A2List[0].InnerText, A3List[0].InnerText, A4List[0].InnerText, A5List[0].InnerText, A6List[0].InnerText);
							break;

						case 26: // add frame complete
							this.FireFrameWasAddedUpdate();
							_logger.LogInfo("Receiving from Robot", "frameAdded");
							break;

						case 0: // Net Work Test  
						case 5: // Run Program
						case 6: // Abort Program
						case 7: // Direct motion
						case 8: // Drive To Position
						case 9: // Drive To Joints
						case 10: // Set Velocity
						case 11: // Estop
							break;
					}
				}
				catch (SocketException e)
				{
					// WouldBlock is ignored and the loop carries on. Any other socket error leaves
					// the loop and falls through to the cleanup below.
					if (e.ErrorCode == (int)SocketError.WouldBlock)
					{
						// do nothing
					}
					else
					{
						break;
					}
				}
				catch (Exception)
				{
					// Throw these out and continue...

					accumString = "";
				}
			}

			// Reached on every exit from the connected loop: a requested stop, a peer disconnect,
			// shutdown, or a socket error.
			if (sHandler != null)
			{
				sHandler.Close();
			}

			// Connection lost – notify user
			this.bAbortRcvThread = true;
			bConnected = false;
			// Only when the connection ends without AbortRobotProgram. The message box is shown on
			// this thread and holds it until the user closes the box, and then the thread returns.
			if (!shuttingDown)
			{
				this.bAbortRcvThread = true;
				this.FireConnectionStatusUpdate(false);
				MessageBox.Show("Robot Connection Closed");
			}
		}

		// **********************************************************

		public void AssureEditState()  // still writing the params to the send buffer
		{
			// Waits in 2 ms sleeps while an earlier command is still being filled or waiting to be
			// sent, then claims the buffer by setting isInEditMode. If the receive thread has
			// stopped, it returns without claiming, and the calling command still goes on to edit
			// SendXML.
			while (isInEditMode || bDataReadyToSend)
			{
				if (bAbortRcvThread)
				{
					// Just in case there is a problem...
					// Don't lock up the application
					return;
				}

				Thread.Sleep(2);
			}

			isInEditMode = true;
		}

		// *********************************************
		//
		// Hit Robot EStop
		//
		// *********************************************

		public bool HitRobotEStop()
		{
			// An e-stop goes through the same queue as every other command, so it waits behind any
			// document that has not been sent yet. The true result means only that it was queued.
			AssureEditState();
			_logSource = "HitEStop";

			XmlNodeList MsgTypeList = SendXML.GetElementsByTagName("MsgType");
			MsgTypeList[0].InnerText = "11";

			bDataReadyToSend = true;

			return true;
		}

		// *********************************************
		//
		// Get Joint ranges
		//
		// *********************************************

		public bool GetJointRanges()
		{
			// The reply comes later as MsgType 12 through JointRangeInfoCallback; the return value
			// only means the request was queued.
			AssureEditState();
			_logSource = "GetJointRanges";

			XmlNodeList MsgTypeList = SendXML.GetElementsByTagName("MsgType");
			MsgTypeList[0].InnerText = "12";

			bDataReadyToSend = true;

			return true;
		}

		// *********************************************
		//
		// Set Velocity
		//
		// *********************************************
		public void SetVelocityPct(double velPct)
		{
			// All six speed percentages are written, not just the changed one, so a MsgType 10
			// message always carries the full current set. For example, SetVelocityPct(25) with
			// the initial values sends 25, 10, 5, 10, 10 and 20 in that order of elements.
			AssureEditState();
			_logSource = "SetVelocityPct";

			// just in case the individual setters are not called, we maintain a current state of
			// all speeds
			VelocityPct = velPct;

			XmlNodeList MsgTypeList = SendXML.GetElementsByTagName("MsgType");
			MsgTypeList[0].InnerText = "10";

			XmlNodeList VelocityPctList = SendXML.GetElementsByTagName("Velocity");
			VelocityPctList[0].InnerText = VelocityPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList AccelerationPctList = SendXML.GetElementsByTagName("Acceleration");
			AccelerationPctList[0].InnerText = AccelerationPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList JtVelocityPctList = SendXML.GetElementsByTagName("JtVelocity");
			JtVelocityPctList[0].InnerText = JtVelocityPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList JtAccelerationPctList = SendXML.GetElementsByTagName("JtAcceleration");
			JtAccelerationPctList[0].InnerText = JtAccelerationPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList ExAxisVelocityPctList = SendXML.GetElementsByTagName("ExAxisVelocity");
			ExAxisVelocityPctList[0].InnerText = ExtAxesVelocityPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList ExAxisAccelerationPctList = SendXML.GetElementsByTagName("ExAxisAcceleration");
			ExAxisAccelerationPctList[0].InnerText = ExtAxesAccelerationPct.ToString(CultureInfo.InvariantCulture);

			bDataReadyToSend = true;
		}

		// *********************************************
		//
		// Set Acceleration
		//
		// *********************************************
		public void SetAccelerationPct(double accelPct)
		{
			// Same full six-value MsgType 10 update as SetVelocityPct; only AccelerationPct
			// changes here. For example, 12.5 is written as "12.5" whatever the locale.
			AssureEditState();
			_logSource = "SetAccelerationPct";

			// just in case the individual setters are not called, we maintain a current state of
			// all speeds
			AccelerationPct = accelPct;

			XmlNodeList MsgTypeList = SendXML.GetElementsByTagName("MsgType");
			MsgTypeList[0].InnerText = "10";

			XmlNodeList VelocityPctList = SendXML.GetElementsByTagName("Velocity");
			VelocityPctList[0].InnerText = VelocityPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList AccelerationPctList = SendXML.GetElementsByTagName("Acceleration");
			AccelerationPctList[0].InnerText = AccelerationPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList JtVelocityPctList = SendXML.GetElementsByTagName("JtVelocity");
			JtVelocityPctList[0].InnerText = JtVelocityPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList JtAccelerationPctList = SendXML.GetElementsByTagName("JtAcceleration");
			JtAccelerationPctList[0].InnerText = JtAccelerationPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList ExAxisVelocityPctList = SendXML.GetElementsByTagName("ExAxisVelocity");
			ExAxisVelocityPctList[0].InnerText = ExtAxesVelocityPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList ExAxisAccelerationPctList = SendXML.GetElementsByTagName("ExAxisAcceleration");
			ExAxisAccelerationPctList[0].InnerText = ExtAxesAccelerationPct.ToString(CultureInfo.InvariantCulture);

			bDataReadyToSend = true;
		}

		// *********************************************
		//
		// Set Joint Velocity
		//
		// *********************************************
		public void SetJtVelocityPct(double velPct)
		{
			// Joint velocity update. It also resends the five other stored speeds, so the
			// controller always gets all of them together.
			AssureEditState();
			_logSource = "SetJtVelocityPct";

			// just in case the individual setters are not called, we maintain a current state of
			// all speeds
			JtVelocityPct = velPct;

			XmlNodeList MsgTypeList = SendXML.GetElementsByTagName("MsgType");
			MsgTypeList[0].InnerText = "10";

			XmlNodeList VelocityPctList = SendXML.GetElementsByTagName("Velocity");
			VelocityPctList[0].InnerText = VelocityPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList AccelerationPctList = SendXML.GetElementsByTagName("Acceleration");
			AccelerationPctList[0].InnerText = AccelerationPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList JtVelocityPctList = SendXML.GetElementsByTagName("JtVelocity");
			JtVelocityPctList[0].InnerText = JtVelocityPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList JtAccelerationPctList = SendXML.GetElementsByTagName("JtAcceleration");
			JtAccelerationPctList[0].InnerText = JtAccelerationPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList ExAxisVelocityPctList = SendXML.GetElementsByTagName("ExAxisVelocity");
			ExAxisVelocityPctList[0].InnerText = ExtAxesVelocityPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList ExAxisAccelerationPctList = SendXML.GetElementsByTagName("ExAxisAcceleration");
			ExAxisAccelerationPctList[0].InnerText = ExtAxesAccelerationPct.ToString(CultureInfo.InvariantCulture);

			bDataReadyToSend = true;
		}

		// *********************************************
		//
		// Set Joint Acceleration
		//
		// *********************************************
		public void SetJtAccelerationPct(double accelPct)
		{
			// Joint acceleration update, sent with all five other stored speeds in one MsgType 10
			// message.
			AssureEditState();
			_logSource = "SetJtAccelerationPct";
			// just in case the individual setters are not called, we maintain a current state of
			// all speeds
			JtAccelerationPct = accelPct;

			XmlNodeList MsgTypeList = SendXML.GetElementsByTagName("MsgType");
			MsgTypeList[0].InnerText = "10";

			XmlNodeList VelocityPctList = SendXML.GetElementsByTagName("Velocity");
			VelocityPctList[0].InnerText = VelocityPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList AccelerationPctList = SendXML.GetElementsByTagName("Acceleration");
			AccelerationPctList[0].InnerText = AccelerationPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList JtVelocityPctList = SendXML.GetElementsByTagName("JtVelocity");
			JtVelocityPctList[0].InnerText = JtVelocityPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList JtAccelerationPctList = SendXML.GetElementsByTagName("JtAcceleration");
			JtAccelerationPctList[0].InnerText = JtAccelerationPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList ExAxisVelocityPctList = SendXML.GetElementsByTagName("ExAxisVelocity");
			ExAxisVelocityPctList[0].InnerText = ExtAxesVelocityPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList ExAxisAccelerationPctList = SendXML.GetElementsByTagName("ExAxisAcceleration");
			ExAxisAccelerationPctList[0].InnerText = ExtAxesAccelerationPct.ToString(CultureInfo.InvariantCulture);

			bDataReadyToSend = true;
		}

		// *********************************************
		//
		// Set Ext Velocity
		//
		// *********************************************
		public void SetExtAxesVelocityPct(double velPct)
		{
			// External axis velocity update, sent with the five other stored speeds.
			AssureEditState();
			_logSource = "SetExtAxesVeloctiyPct";

			// just in case the individual setters are not called, we maintain a current state of
			// all speeds
			ExtAxesVelocityPct = velPct;

			XmlNodeList MsgTypeList = SendXML.GetElementsByTagName("MsgType");
			MsgTypeList[0].InnerText = "10";

			XmlNodeList VelocityPctList = SendXML.GetElementsByTagName("Velocity");
			VelocityPctList[0].InnerText = VelocityPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList AccelerationPctList = SendXML.GetElementsByTagName("Acceleration");
			AccelerationPctList[0].InnerText = AccelerationPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList JtVelocityPctList = SendXML.GetElementsByTagName("JtVelocity");
			JtVelocityPctList[0].InnerText = JtVelocityPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList JtAccelerationPctList = SendXML.GetElementsByTagName("JtAcceleration");
			JtAccelerationPctList[0].InnerText = JtAccelerationPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList ExAxisVelocityPctList = SendXML.GetElementsByTagName("ExAxisVelocity");
			ExAxisVelocityPctList[0].InnerText = ExtAxesVelocityPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList ExAxisAccelerationPctList = SendXML.GetElementsByTagName("ExAxisAcceleration");
			ExAxisAccelerationPctList[0].InnerText = ExtAxesAccelerationPct.ToString(CultureInfo.InvariantCulture);

			bDataReadyToSend = true;
		}

		// *********************************************
		//
		// Set Ext Acceleration
		//
		// *********************************************
		public void SetExtAxesAccelerationPct(double accelPct)
		{
			// External axis acceleration update, sent with the five other stored speeds. The new
			// value also goes into later MoveExtAxes messages.
			AssureEditState();
			_logSource = "SetExtAxesAccelerationPct";

			// just in case the individual setters are not called, we maintain a current state of
			// all speeds
			ExtAxesAccelerationPct = accelPct;

			XmlNodeList MsgTypeList = SendXML.GetElementsByTagName("MsgType");
			MsgTypeList[0].InnerText = "10";

			XmlNodeList VelocityPctList = SendXML.GetElementsByTagName("Velocity");
			VelocityPctList[0].InnerText = VelocityPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList AccelerationPctList = SendXML.GetElementsByTagName("Acceleration");
			AccelerationPctList[0].InnerText = AccelerationPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList JtVelocityPctList = SendXML.GetElementsByTagName("JtVelocity");
			JtVelocityPctList[0].InnerText = JtVelocityPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList JtAccelerationPctList = SendXML.GetElementsByTagName("JtAcceleration");
			JtAccelerationPctList[0].InnerText = JtAccelerationPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList ExAxisVelocityPctList = SendXML.GetElementsByTagName("ExAxisVelocity");
			ExAxisVelocityPctList[0].InnerText = ExtAxesVelocityPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList ExAxisAccelerationPctList = SendXML.GetElementsByTagName("ExAxisAcceleration");
			ExAxisAccelerationPctList[0].InnerText = ExtAxesAccelerationPct.ToString(CultureInfo.InvariantCulture);

			bDataReadyToSend = true;
		}

		// *********************************************
		//
		// Read Current Robot Position, all data
		//
		// *********************************************

		public bool ReadFullRobotPosition()
		{
			// Sends MsgType 3. The data comes back later through FullPositionUpdateCallback and
			// ExtAxesUpdateCallBack when a type 3 message is received.
			AssureEditState();
			_logSource = "ReadFullRobotPosition";

			XmlNodeList MsgTypeList = SendXML.GetElementsByTagName("MsgType");
			MsgTypeList[0].InnerText = "3";

			bDataReadyToSend = true;
			return true;
		}

		// *********************************************
		//
		// Read Current Robot Position
		//
		// *********************************************

		public bool ReadRobotPosition(ref double x, ref double y, ref double z, ref double rx, ref double ry, ref double rz)
		{
			// Queues the same MsgType 3 request as ReadFullRobotPosition. The ref arguments are
			// left unchanged, and the position arrives only through the events.
			AssureEditState();
			_logSource = "ReadRobotPosition";

			XmlNodeList MsgTypeList = SendXML.GetElementsByTagName("MsgType");
			MsgTypeList[0].InnerText = "3";

			bDataReadyToSend = true;
			return true;
		}

		// *********************************************
		//
		// Drive to exact robot position
		//
		// *********************************************

		public bool DriveToRobotPosition(double x, double y, double z,
										 double rx, double ry, double rz,
										 int status, int turn)
		{
			// Writes MsgType 8 with the target pose and only the Cartesian velocity and
			// acceleration. Status and turn are written as integers.
			AssureEditState();
			_logSource = "DriveToRobotPosition";

			XmlNodeList MsgTypeList = SendXML.GetElementsByTagName("MsgType");
			MsgTypeList[0].InnerText = "8";

			XmlNodeList XList = SendXML.GetElementsByTagName("XPos");
			XList[0].InnerText = x.ToString(CultureInfo.InvariantCulture);

			XmlNodeList YList = SendXML.GetElementsByTagName("YPos");
			YList[0].InnerText = y.ToString(CultureInfo.InvariantCulture);

			XmlNodeList ZList = SendXML.GetElementsByTagName("ZPos");
			ZList[0].InnerText = z.ToString(CultureInfo.InvariantCulture);

			XmlNodeList AList = SendXML.GetElementsByTagName("APos");
			// Rotations are stored crosswise: rz goes into APos, ry into BPos and rx into CPos.
			AList[0].InnerText = rz.ToString(CultureInfo.InvariantCulture);

			XmlNodeList BList = SendXML.GetElementsByTagName("BPos");
			BList[0].InnerText = ry.ToString(CultureInfo.InvariantCulture);

			XmlNodeList CList = SendXML.GetElementsByTagName("CPos");
			CList[0].InnerText = rx.ToString(CultureInfo.InvariantCulture);

			XmlNodeList StatusList = SendXML.GetElementsByTagName("Status");
			StatusList[0].InnerText = status.ToString();

			XmlNodeList TurnList = SendXML.GetElementsByTagName("Turn");
			TurnList[0].InnerText = turn.ToString();

			XmlNodeList VelocityList = SendXML.GetElementsByTagName("Velocity");
			VelocityList[0].InnerText = VelocityPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList AccelerationList = SendXML.GetElementsByTagName("Acceleration");
			AccelerationList[0].InnerText = AccelerationPct.ToString(CultureInfo.InvariantCulture);

			bDataReadyToSend = true;

			return true;
		}

		// *********************************************
		//
		// Get current joint angles
		//
		// *********************************************

		public bool GetJoints(ref double j1, ref double j2, ref double j3, ref double j4, ref double j5, ref double j6)
		{
			// Another MsgType 3 request. The ref arguments are not filled in; the joints come back
			// through FullPositionUpdateCallback.
			AssureEditState();
			_logSource = "GetJoints";

			XmlNodeList MsgTypeList = SendXML.GetElementsByTagName("MsgType");
			MsgTypeList[0].InnerText = "3";

			bDataReadyToSend = true;

			return true;
		}

		// *********************************************
		//
		// Move Joints
		//
		// *********************************************

		public bool MoveJoints(double j1, double j2, double j3, double j4, double j5, double j6)
		{
			// MsgType 9 with six joint targets and the joint velocity and acceleration pair. The
			// Cartesian speed elements keep whatever was last written.
			AssureEditState();
			_logSource = "MoveJoints";

			XmlNodeList MsgTypeList = SendXML.GetElementsByTagName("MsgType");
			MsgTypeList[0].InnerText = "9";

			XmlNodeList A1List = SendXML.GetElementsByTagName("A1");
			A1List[0].InnerText = j1.ToString(CultureInfo.InvariantCulture);

			XmlNodeList A2List = SendXML.GetElementsByTagName("A2");
			A2List[0].InnerText = j2.ToString(CultureInfo.InvariantCulture);

			XmlNodeList A3List = SendXML.GetElementsByTagName("A3");
			A3List[0].InnerText = j3.ToString(CultureInfo.InvariantCulture);

			XmlNodeList A4List = SendXML.GetElementsByTagName("A4");
			A4List[0].InnerText = j4.ToString(CultureInfo.InvariantCulture);

			XmlNodeList A5List = SendXML.GetElementsByTagName("A5");
			A5List[0].InnerText = j5.ToString(CultureInfo.InvariantCulture);

			XmlNodeList A6List = SendXML.GetElementsByTagName("A6");
			A6List[0].InnerText = j6.ToString(CultureInfo.InvariantCulture);

			XmlNodeList JtVelocityList = SendXML.GetElementsByTagName("JtVelocity");
			JtVelocityList[0].InnerText = JtVelocityPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList JtAccelerationList = SendXML.GetElementsByTagName("JtAcceleration");
			JtAccelerationList[0].InnerText = JtAccelerationPct.ToString(CultureInfo.InvariantCulture);

			bDataReadyToSend = true;

			return true;
		}

		// *********************************************
		//
		// Get current external axes
		//
		// *********************************************

		public bool GetExtAxes()
		{
			// Same MsgType 3 request again. The external axis values come back through
			// ExtAxesUpdateCallBack.
			AssureEditState();
			_logSource = "GetExtAxes";

			XmlNodeList MsgTypeList = SendXML.GetElementsByTagName("MsgType");
			MsgTypeList[0].InnerText = "3";

			bDataReadyToSend = true;

			return true;
		}

		// *********************************************
		//
		// Move Ext Axes
		//
		// *********************************************

		public bool MoveExtAxes(double j1, double j2, double j3, double j4, double j5, double j6)
		{
			// MsgType 20. The parameters j1 to j6 fill Ex1 to Ex6, together with the external axis
			// speed pair.
			AssureEditState();
			_logSource = "MoveExtAxes";

			XmlNodeList MsgTypeList = SendXML.GetElementsByTagName("MsgType");
			MsgTypeList[0].InnerText = "20";

			XmlNodeList Ex1List = SendXML.GetElementsByTagName("Ex1");
			Ex1List[0].InnerText = j1.ToString(CultureInfo.InvariantCulture);

			XmlNodeList Ex2List = SendXML.GetElementsByTagName("Ex2");
			Ex2List[0].InnerText = j2.ToString(CultureInfo.InvariantCulture);

			XmlNodeList Ex3List = SendXML.GetElementsByTagName("Ex3");
			Ex3List[0].InnerText = j3.ToString(CultureInfo.InvariantCulture);

			XmlNodeList Ex4List = SendXML.GetElementsByTagName("Ex4");
			Ex4List[0].InnerText = j4.ToString(CultureInfo.InvariantCulture);

			XmlNodeList Ex5List = SendXML.GetElementsByTagName("Ex5");
			Ex5List[0].InnerText = j5.ToString(CultureInfo.InvariantCulture);

			XmlNodeList Ex6List = SendXML.GetElementsByTagName("Ex6");
			Ex6List[0].InnerText = j6.ToString(CultureInfo.InvariantCulture);

			XmlNodeList ExtAxesVelocityList = SendXML.GetElementsByTagName("ExAxisVelocity");
			ExtAxesVelocityList[0].InnerText = ExtAxesVelocityPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList ExtAxesAccelerationList = SendXML.GetElementsByTagName("ExAxisAcceleration");
			ExtAxesAccelerationList[0].InnerText = ExtAxesAccelerationPct.ToString(CultureInfo.InvariantCulture);

			bDataReadyToSend = true;

			return true;
		}

		// *********************************************
		//
		// Add Frame To array
		//
		// *********************************************

		public bool AddFrameToArray(int index, double x, double y, double z, double rx, double ry, double rz, int status, int turn)
		{
			// MsgType 17 stores one Cartesian frame at slot index, which travels in the ProgNum
			// element. It uses the same rz to APos and rx to CPos mapping as DriveToRobotPosition.
			// A received MsgType 26 raises FrameWasAddedCallback.
			AssureEditState();
			_logSource = "AddFrameToArray";

			XmlNodeList MsgTypeList = SendXML.GetElementsByTagName("MsgType");
			MsgTypeList[0].InnerText = "17";

			XmlNodeList ProgNumList = SendXML.GetElementsByTagName("ProgNum");
			ProgNumList[0].InnerText = index.ToString();

			XmlNodeList XList = SendXML.GetElementsByTagName("XPos");
			XList[0].InnerText = x.ToString(CultureInfo.InvariantCulture);

			XmlNodeList YList = SendXML.GetElementsByTagName("YPos");
			YList[0].InnerText = y.ToString(CultureInfo.InvariantCulture);

			XmlNodeList ZList = SendXML.GetElementsByTagName("ZPos");
			ZList[0].InnerText = z.ToString(CultureInfo.InvariantCulture);

			XmlNodeList AList = SendXML.GetElementsByTagName("APos");
			AList[0].InnerText = rz.ToString(CultureInfo.InvariantCulture);

			XmlNodeList BList = SendXML.GetElementsByTagName("BPos");
			BList[0].InnerText = ry.ToString(CultureInfo.InvariantCulture);

			XmlNodeList CList = SendXML.GetElementsByTagName("CPos");
			CList[0].InnerText = rx.ToString(CultureInfo.InvariantCulture);

			XmlNodeList StatusList = SendXML.GetElementsByTagName("Status");
			StatusList[0].InnerText = status.ToString();

			XmlNodeList TurnList = SendXML.GetElementsByTagName("Turn");
			TurnList[0].InnerText = turn.ToString();

			XmlNodeList VelocityList = SendXML.GetElementsByTagName("Velocity");
			VelocityList[0].InnerText = VelocityPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList AccelerationList = SendXML.GetElementsByTagName("Acceleration");
			AccelerationList[0].InnerText = AccelerationPct.ToString(CultureInfo.InvariantCulture);

			bDataReadyToSend = true;

			return true;
		}

		// *********************************************
		//
		// Add Joint Set To Frame array
		//
		// *********************************************

		public bool AddJointSetToFrameArray(int index, double j1, double j2, double j3, double j4, double j5, double j6)
		{
			// MsgType 25 stores a joint set at slot index, carried in ProgNum. Both the Cartesian
			// and the joint speed pairs are written.
			AssureEditState();
			_logSource = "AddJointSetToFrameArray";

			XmlNodeList MsgTypeList = SendXML.GetElementsByTagName("MsgType");
			MsgTypeList[0].InnerText = "25";

			XmlNodeList ProgNumList = SendXML.GetElementsByTagName("ProgNum");
			ProgNumList[0].InnerText = index.ToString();

			XmlNodeList A1List = SendXML.GetElementsByTagName("A1");
			A1List[0].InnerText = j1.ToString(CultureInfo.InvariantCulture);

			XmlNodeList A2List = SendXML.GetElementsByTagName("A2");
			A2List[0].InnerText = j2.ToString(CultureInfo.InvariantCulture);

			XmlNodeList A3List = SendXML.GetElementsByTagName("A3");
			A3List[0].InnerText = j3.ToString(CultureInfo.InvariantCulture);

			XmlNodeList A4List = SendXML.GetElementsByTagName("A4");
			A4List[0].InnerText = j4.ToString(CultureInfo.InvariantCulture);

			XmlNodeList A5List = SendXML.GetElementsByTagName("A5");
			A5List[0].InnerText = j5.ToString(CultureInfo.InvariantCulture);

			XmlNodeList A6List = SendXML.GetElementsByTagName("A6");
			A6List[0].InnerText = j6.ToString(CultureInfo.InvariantCulture);

			XmlNodeList VelocityList = SendXML.GetElementsByTagName("Velocity");
			VelocityList[0].InnerText = VelocityPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList AccelerationList = SendXML.GetElementsByTagName("Acceleration");
			AccelerationList[0].InnerText = AccelerationPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList JtVelocityList = SendXML.GetElementsByTagName("JtVelocity");
			JtVelocityList[0].InnerText = JtVelocityPct.ToString(CultureInfo.InvariantCulture);

			XmlNodeList JtAccelerationList = SendXML.GetElementsByTagName("JtAcceleration");
			JtAccelerationList[0].InnerText = JtAccelerationPct.ToString(CultureInfo.InvariantCulture);

			bDataReadyToSend = true;

			return true;
		}

		// *********************************************
		//
		// Do Spline with supplied Frames
		//
		// *********************************************

		public bool DoSpline(int numFrames)
		{
			// MsgType 18. Here ProgNum carries a frame count rather than a slot index; for
			// example, DoSpline(4) writes "4".
			AssureEditState();
			_logSource = "DoSpline";

			XmlNodeList MsgTypeList = SendXML.GetElementsByTagName("MsgType");
			MsgTypeList[0].InnerText = "18";

			XmlNodeList ProgNumList = SendXML.GetElementsByTagName("ProgNum");
			ProgNumList[0].InnerText = numFrames.ToString();

			bDataReadyToSend = true;

			return true;
		}

		// *********************************************
		//
		// Do  Multi Lin with supplied Frames
		//
		// *********************************************

		public bool DoMultiLIN(int numFrames)
		{
			// MsgType 19. As with DoSpline, ProgNum holds the number of frames to use.
			AssureEditState();
			_logSource = "DoMultiLin";

			XmlNodeList MsgTypeList = SendXML.GetElementsByTagName("MsgType");
			MsgTypeList[0].InnerText = "19";

			XmlNodeList ProgNumList = SendXML.GetElementsByTagName("ProgNum");
			ProgNumList[0].InnerText = numFrames.ToString();

			bDataReadyToSend = true;

			return true;
		}

		// *********************************************
		//
		// Do inverse kinematics
		//
		// *********************************************

		public bool DoInverseKinematics(double x, double y, double z, double rx, double ry, double rz, int status, int turn)
		{
			// MsgType 14 with a pose, status and turn, and no speed elements. The joints come back
			// through InverseKinematicsCallback.
			AssureEditState();
			_logSource = "DoInverseKinematics";

			XmlNodeList MsgTypeList = SendXML.GetElementsByTagName("MsgType");
			MsgTypeList[0].InnerText = "14";

			XmlNodeList XList = SendXML.GetElementsByTagName("XPos");
			XList[0].InnerText = x.ToString(CultureInfo.InvariantCulture);

			XmlNodeList YList = SendXML.GetElementsByTagName("YPos");
			YList[0].InnerText = y.ToString(CultureInfo.InvariantCulture);

			XmlNodeList ZList = SendXML.GetElementsByTagName("ZPos");
			ZList[0].InnerText = z.ToString(CultureInfo.InvariantCulture);

			XmlNodeList AList = SendXML.GetElementsByTagName("APos");
			AList[0].InnerText = rz.ToString(CultureInfo.InvariantCulture);

			XmlNodeList BList = SendXML.GetElementsByTagName("BPos");
			BList[0].InnerText = ry.ToString(CultureInfo.InvariantCulture);

			XmlNodeList CList = SendXML.GetElementsByTagName("CPos");
			CList[0].InnerText = rx.ToString(CultureInfo.InvariantCulture);

			XmlNodeList StatusList = SendXML.GetElementsByTagName("Status");
			StatusList[0].InnerText = status.ToString();

			XmlNodeList TurnList = SendXML.GetElementsByTagName("Turn");
			TurnList[0].InnerText = turn.ToString();

			bDataReadyToSend = true;

			return true;
		}

		// *********************************************
		//
		// Do forward kinematics
		//
		// *********************************************

		public bool DoForwardKinematics(double j1, double j2, double j3, double j4, double j5, double j6)
		{
			// MsgType 13 with six joint values. The pose comes back through
			// ForwardKinematicsCallback with status and turn.
			AssureEditState();
			_logSource = "DoForwardKinematics";

			XmlNodeList MsgTypeList = SendXML.GetElementsByTagName("MsgType");
			MsgTypeList[0].InnerText = "13";

			XmlNodeList A1 = SendXML.GetElementsByTagName("A1");
			A1[0].InnerText = j1.ToString(CultureInfo.InvariantCulture);

			XmlNodeList A2 = SendXML.GetElementsByTagName("A2");
			A2[0].InnerText = j2.ToString(CultureInfo.InvariantCulture);

			XmlNodeList A3 = SendXML.GetElementsByTagName("A3");
			A3[0].InnerText = j3.ToString(CultureInfo.InvariantCulture);

			XmlNodeList A4 = SendXML.GetElementsByTagName("A4");
			A4[0].InnerText = j4.ToString(CultureInfo.InvariantCulture);

			XmlNodeList A5 = SendXML.GetElementsByTagName("A5");
			A5[0].InnerText = j5.ToString(CultureInfo.InvariantCulture);

			XmlNodeList A6 = SendXML.GetElementsByTagName("A6");
			A6[0].InnerText = j6.ToString(CultureInfo.InvariantCulture);

			bDataReadyToSend = true;

			return true;
		}

		// *********************************************
		//
		// Get the TCP Frame is the Flange Frame
		//
		// *********************************************

		public bool GetRobotTCPFrameInRobotFlangeFrame()
		{
			// MsgType 15 with no extra fields. The reply is delivered through
			// ToolFrameInfoCallback.
			AssureEditState();
			_logSource = "GetRobotTCPFrame";

			XmlNodeList MsgTypeList = SendXML.GetElementsByTagName("MsgType");
			MsgTypeList[0].InnerText = "15";

			bDataReadyToSend = true;

			return true;
		}

		// *********************************************
		//
		// Set the TCP Frame is the Flange Frame
		//
		// *********************************************

		public bool SetRobotTCPFrameInRobotFlangeFrame(double x, double y, double z, double rx, double ry, double rz)
		{
			// MsgType 16 writes only the pose, with the same crosswise rotation mapping. Status
			// and Turn keep their earlier values in SendXML.
			AssureEditState();
			_logSource = "SetRobotTCPFrameInRobotFlangeFrame";

			XmlNodeList MsgTypeList = SendXML.GetElementsByTagName("MsgType");
			MsgTypeList[0].InnerText = "16";

			XmlNodeList XList = SendXML.GetElementsByTagName("XPos");
			XList[0].InnerText = x.ToString(CultureInfo.InvariantCulture);

			XmlNodeList YList = SendXML.GetElementsByTagName("YPos");
			YList[0].InnerText = y.ToString(CultureInfo.InvariantCulture);

			XmlNodeList ZList = SendXML.GetElementsByTagName("ZPos");
			ZList[0].InnerText = z.ToString(CultureInfo.InvariantCulture);

			XmlNodeList AList = SendXML.GetElementsByTagName("APos");
			AList[0].InnerText = rz.ToString(CultureInfo.InvariantCulture);

			XmlNodeList BList = SendXML.GetElementsByTagName("BPos");
			BList[0].InnerText = ry.ToString(CultureInfo.InvariantCulture);

			XmlNodeList CList = SendXML.GetElementsByTagName("CPos");
			CList[0].InnerText = rx.ToString(CultureInfo.InvariantCulture);

			bDataReadyToSend = true;

			return true;
		}

		// **********************************************************
	}

    // **********************************************************
}
