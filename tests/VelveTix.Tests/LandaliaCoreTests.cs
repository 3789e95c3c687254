/*
 * Each test drives a LandaliaCore through the Robot helper, which plays the controller over TCP on
 * port 6008. A test calls a core method, reads the XML the core sent with Receive, and checks
 * chosen elements with Expect. It then answers with Reply and takes the raised callback's values
 * from a BlockingCollection with Await, which fails after 5 s. Callback arguments are joined into
 * comma strings, so one assert checks both order and values. Two tests switch to the de-DE culture
 * to show that numbers still travel with decimal points.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using static VelveTix.Tests.Robot;

namespace VelveTix.Tests
{
	public class LandaliaCoreTests
	{
		/// <summary>
		/// State is the body of a robot reply: pose 1 to 6.5, joints 11 to 16, Status 2, Turn 3 and
		/// external axes 21 to 26. CPos 6.5 checks that fractions survive, and the asserts below
		/// expect these numbers back in callback order.
		/// </summary>
		const string Pose = "<XPos>1</XPos><YPos>2</YPos><ZPos>3</ZPos><APos>4</APos><BPos>5</BPos><CPos>6.5</CPos>";
		const string Joints = "<A1>11</A1><A2>12</A2><A3>13</A3><A4>14</A4><A5>15</A5><A6>16</A6>";
		const string State = Pose + Joints + "<Status>2</Status><Turn>3</Turn>" +
			"<Ex1>21</Ex1><Ex2>22</Ex2><Ex3>23</Ex3><Ex4>24</Ex4><Ex5>25</Ex5><Ex6>26</Ex6>";

		/// <summary>
		/// The full-position string puts the joints first, then pose, status, turn and done. The
		/// caller passes in extAxes so a test can keep both collections.
		/// </summary>
		static BlockingCollection<string> FullPositions(Robot robot, BlockingCollection<string> extAxes)
		{
			var full = new BlockingCollection<string>();
			robot.Core.FullPositionUpdateCallback += (a1, a2, a3, a4, a5, a6, x, y, z, rx, ry, rz, status, turn, done) =>
				full.Add(string.Join(",", a1, a2, a3, a4, a5, a6, x, y, z, rx, ry, rz, status, turn, done));
			robot.Core.ExtAxesUpdateCallBack += (e1, e2, e3, e4, e5, e6, done) => extAxes.Add(string.Join(",", e1, e2, e3, e4, e5, e6, done));
			return full;
		}

		[Fact]
		public void ConnectReportsStateBeforeAndAfterTheRobotConnects()
		{
			// With connect false the core listens but no client has connected yet; the loop polls
			// for up to 250 × 20 ms = 5 s until state is no longer empty.
			using (var robot = new Robot(connect: false))
			{
				string state = "";
				for (int i = 0; i < 250 && state == ""; i++, Thread.Sleep(20))
					robot.Core.IsConnected(ref state);
				Assert.False(robot.Core.IsConnected(ref state));
				Assert.Equal("Initializing connection...", state);

				robot.Connect();
				for (int i = 0; i < 250 && state != "Connection established."; i++, Thread.Sleep(20))
					robot.Core.IsConnected(ref state);
				Assert.True(robot.Core.IsConnected(ref state));
				Assert.Equal("Connection established.", state);
			}
		}

		[Fact]
		public void ReadFullRobotPositionRaisesPositionAndExternalAxes()
		{
			using (var robot = new Robot())
			{
				var extAxes = new BlockingCollection<string>();
				var full = FullPositions(robot, extAxes);

				double x = 0, y = 0, z = 0, rx = 0, ry = 0, rz = 0;
				// ReadRobotPosition, GetJoints, GetExtAxes and ReadFullRobotPosition are each
				// expected to send a type 3 request. The single type 3 reply after them must raise
				// both the full-position and the external-axes callbacks, with done False.
				robot.Core.ReadRobotPosition(ref x, ref y, ref z, ref rx, ref ry, ref rz);
				Expect(robot.Receive(), "MsgType", 3);
				robot.Core.GetJoints(ref x, ref y, ref z, ref rx, ref ry, ref rz);
				Expect(robot.Receive(), "MsgType", 3);
				robot.Core.GetExtAxes();
				Expect(robot.Receive(), "MsgType", 3);
				robot.Core.ReadFullRobotPosition();
				Expect(robot.Receive(), "MsgType", 3);
				robot.Reply(3, State);

				Assert.Equal("11,12,13,14,15,16,1,2,3,4,5,6.5,2,3,False", Await(full));
				Assert.Equal("21,22,23,24,25,26,False", Await(extAxes));
			}
		}

		[Fact]
		public void MovesSendTheirTargetsAndMotionCompleteRaisesBothEvents()
		{
			using (var robot = new Robot())
			{
				var extAxes = new BlockingCollection<string>();
				var full = FullPositions(robot, extAxes);

				robot.Core.DriveToRobotPosition(1, 2, 3, 4, 5, 6, 7, 8);
				// The fourth argument is expected in CPos and the sixth in APos. Velocity 5 and
				// Acceleration 10 are the speeds expected when no setter has been called on this
				// core.
				Expect(robot.Receive(), "MsgType", 8, "XPos", 1, "YPos", 2, "ZPos", 3, "APos", 6, "BPos", 5, "CPos", 4,
					"Status", 7, "Turn", 8, "Velocity", 5, "Acceleration", 10);

				robot.Core.MoveJoints(11, 12, 13, 14, 15, 16);
				Expect(robot.Receive(), "MsgType", 9, "A1", 11, "A2", 12, "A3", 13, "A4", 14, "A5", 15, "A6", 16,
					"JtVelocity", 5, "JtAcceleration", 10);

				// One type 2 reply after both moves acts as motion complete, so done is True here,
				// unlike the type 3 read.
				robot.Reply(2, State);
				Assert.Equal("11,12,13,14,15,16,1,2,3,4,5,6.5,2,3,True", Await(full));
				Assert.Equal("21,22,23,24,25,26,True", Await(extAxes));
			}

			// A host in a comma-decimal locale still sends and reads the robot's point decimals.
			var hostCulture = Thread.CurrentThread.CurrentCulture;
			CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				using (var robot = new Robot())
				{
					var cPos = new BlockingCollection<double>();
					robot.Core.FullPositionUpdateCallback += (a1, a2, a3, a4, a5, a6, x, y, z, rx, ry, rz, status, turn, done) => cPos.Add(rz);
					robot.Core.DriveToRobotPosition(1.5, 2, 3, 4, 5, 6, 7, 8);
					Expect(robot.Receive(), "XPos", "1.5");
					robot.Reply(2, State);
					Assert.Equal(6.5, Await(cPos));
				}
			}
			finally
			{
				// Both cultures are restored in finally, so later tests run in the host culture
				// even if an assert fails.
				CultureInfo.DefaultThreadCurrentCulture = null;
				Thread.CurrentThread.CurrentCulture = hostCulture;
			}
		}

		[Fact]
		public void MoveExtAxesSendsItsSpeedsInTheExternalAxisElements()
		{
			using (var robot = new Robot())
			{
				var extAxes = new BlockingCollection<string>();
				FullPositions(robot, extAxes);

				robot.Core.MoveExtAxes(31, 32, 33, 34, 35, 36);
				// The speeds are expected as 10 and 20 in the ExAxis elements, and JtAcceleration
				// is expected as 0 in this message type.
				Expect(robot.Receive(), "MsgType", 20, "Ex1", 31, "Ex2", 32, "Ex3", 33, "Ex4", 34, "Ex5", 35, "Ex6", 36,
					"ExAxisVelocity", 10, "ExAxisAcceleration", 20, "JtAcceleration", 0);

				robot.Reply(2, State);
				Assert.Equal("21,22,23,24,25,26,True", Await(extAxes));
			}
		}

		[Fact]
		public void EachSpeedSetterSendsAllSixSpeedsKeepingEarlierOnes()
		{
			using (var robot = new Robot())
			{
				var core = robot.Core;
				// Each setter changes one value but sends a whole type 10 message. The first check
				// shows the starting speeds 10, 5, 10, 10, 20; later checks look at the changed
				// element and its neighbours, and the last checks all six.
				core.SetVelocityPct(41);
				Expect(robot.Receive(), "MsgType", 10, "Velocity", 41, "Acceleration", 10, "JtVelocity", 5,
					"JtAcceleration", 10, "ExAxisVelocity", 10, "ExAxisAcceleration", 20);
				core.SetAccelerationPct(42);
				Expect(robot.Receive(), "Velocity", 41, "Acceleration", 42, "JtVelocity", 5);
				core.SetJtVelocityPct(43);
				Expect(robot.Receive(), "Acceleration", 42, "JtVelocity", 43, "JtAcceleration", 10);
				core.SetJtAccelerationPct(44);
				Expect(robot.Receive(), "JtVelocity", 43, "JtAcceleration", 44, "ExAxisVelocity", 10);
				core.SetExtAxesVelocityPct(45);
				Expect(robot.Receive(), "JtAcceleration", 44, "ExAxisVelocity", 45, "ExAxisAcceleration", 20);
				core.SetExtAxesAccelerationPct(46);
				Expect(robot.Receive(), "MsgType", 10, "Velocity", 41, "Acceleration", 42, "JtVelocity", 43,
					"JtAcceleration", 44, "ExAxisVelocity", 45, "ExAxisAcceleration", 46);
			}
		}

		[Fact]
		public void FramesCarryTheirIndexAndPathsTheirFrameCount()
		{
			using (var robot = new Robot())
			{
				var added = new BlockingCollection<bool>();
				robot.Core.FrameWasAddedCallback += () => added.Add(true);

				// ProgNum carries the frame index 0. The type 26 reply is what raises
				// FrameWasAdded, and Await blocks for it for up to 5 s.
				robot.Core.AddFrameToArray(0, 1, 2, 3, 4, 5, 6, 7, 8);
				Expect(robot.Receive(), "MsgType", 17, "ProgNum", 0, "XPos", 1, "APos", 6, "CPos", 4, "Status", 7, "Turn", 8);
				robot.Reply(26);
				Await(added);

				robot.Core.AddJointSetToFrameArray(1, 11, 12, 13, 14, 15, 16);
				Expect(robot.Receive(), "MsgType", 25, "ProgNum", 1, "A1", 11, "A6", 16);
				robot.Reply(26);
				Await(added);

				// DoSpline and DoMultiLIN send the frame count in ProgNum, as types 18 and 19; the
				// robot sends no reply here.
				robot.Core.DoSpline(2);
				Expect(robot.Receive(), "MsgType", 18, "ProgNum", 2);
				robot.Core.DoMultiLIN(3);
				Expect(robot.Receive(), "MsgType", 19, "ProgNum", 3);
			}
		}

		[Fact]
		public void KinematicsRequestsRaiseTheirAnswers()
		{
			using (var robot = new Robot())
			{
				var forward = new BlockingCollection<string>();
				var inverse = new BlockingCollection<string>();
				robot.Core.ForwardKinematicsCallback += (x, y, z, rx, ry, rz, status, turn) => forward.Add(string.Join(",", x, y, z, rx, ry, rz, status, turn));
				robot.Core.InverseKinematicsCallback += (a1, a2, a3, a4, a5, a6) => inverse.Add(string.Join(",", a1, a2, a3, a4, a5, a6));

				// Forward kinematics sends the joints as type 13, and the callback gets pose,
				// status and turn from the reply. Inverse kinematics (type 14) gets A1 to A6.
				robot.Core.DoForwardKinematics(11, 12, 13, 14, 15, 16);
				Expect(robot.Receive(), "MsgType", 13, "A1", 11, "A2", 12, "A3", 13, "A4", 14, "A5", 15, "A6", 16);
				robot.Reply(13, State);
				Assert.Equal("1,2,3,4,5,6.5,2,3", Await(forward));

				robot.Core.DoInverseKinematics(1, 2, 3, 4, 5, 6, 7, 8);
				Expect(robot.Receive(), "MsgType", 14, "XPos", 1, "YPos", 2, "ZPos", 3, "APos", 6, "BPos", 5, "CPos", 4, "Status", 7, "Turn", 8);
				robot.Reply(14, State);
				Assert.Equal("11,12,13,14,15,16", Await(inverse));
			}
		}

		[Fact]
		public void ToolFrameIsSetAndReportedPoseFirst()
		{
			using (var robot = new Robot())
			{
				var tool = new BlockingCollection<string>();
				robot.Core.ToolFrameInfoCallback += (x, y, z, rx, ry, rz, a1, a2, a3, a4, a5, a6) =>
					tool.Add(string.Join(",", x, y, z, rx, ry, rz, a1, a2, a3, a4, a5, a6));

				// Setting the tool frame is type 16, with the same CPos/APos placement as
				// DriveToRobotPosition. Getting it is type 15, whose callback lists the reply's
				// pose before its joints.
				robot.Core.SetRobotTCPFrameInRobotFlangeFrame(1, 2, 3, 4, 5, 6);
				Expect(robot.Receive(), "MsgType", 16, "XPos", 1, "YPos", 2, "ZPos", 3, "APos", 6, "BPos", 5, "CPos", 4);
				robot.Core.GetRobotTCPFrameInRobotFlangeFrame();
				Expect(robot.Receive(), "MsgType", 15);
				robot.Reply(15, State);
				Assert.Equal("1,2,3,4,5,6.5,11,12,13,14,15,16", Await(tool));
			}
		}

		[Fact]
		public void JointRangesArePassedInTheirOrder()
		{
			using (var robot = new Robot())
			{
				var ranges = new BlockingCollection<string>();
				robot.Core.JointRangeInfoCallback += (a, b, c, d, e, f, g, h, i, j, k, l, m, n, o, p, q, r, s, t, u, v, w, x) =>
					ranges.Add(string.Join(",", a, b, c, d, e, f, g, h, i, j, k, l, m, n, o, p, q, r, s, t, u, v, w, x));

				robot.Core.GetJointRanges();
				Expect(robot.Receive(), "MsgType", 12);
				// The type 12 reply adds six speed elements, 31 to 36. The 24 callback values come
				// from pose, joints, external axes and speeds, in that order.
				robot.Reply(12, State + "<Velocity>31</Velocity><Acceleration>32</Acceleration>" +
					"<JtVelocity>33</JtVelocity><JtAcceleration>34</JtAcceleration><ExAxisVelocity>35</ExAxisVelocity>" +
					"<ExAxisAcceleration>36</ExAxisAcceleration>");
				Assert.Equal("1,2,3,4,5,6.5,11,12,13,14,15,16,21,22,23,24,25,26,31,32,33,34,35,36", Await(ranges));
			}
		}

		[Fact]
		public void EStopIsSentAndAbortEndsTheConnectionQuietly()
		{
			using (var robot = new Robot())
			{
				// E-stop is type 11, and no reply is expected.
				robot.Core.HitRobotEStop();
				Expect(robot.Receive(), "MsgType", 11);

				// After the abort (type 6) and the robot's type 4 reply, the core closes the
				// connection. Receive then returns null at end of stream, and ConnectionStatus
				// reports false.
				robot.Core.AbortRobotProgram();
				Expect(robot.Receive(), "MsgType", 6);
				robot.Reply(4);
				Assert.Null(robot.Receive());
				Assert.False(Await(robot.ConnectionChanges));
				// A connection lost by surprise reports twice and shows a message box; an abort, once.
				Assert.False(robot.ConnectionChanges.TryTake(out _, 500));
			}
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void RobotDroppingTheConnectionIsReported(bool reset)
		{
			using (var robot = new Robot())
			{
				// Hangup(false) closes normally, while Hangup(true) sends a reset through a zero
				// linger time; both must be reported as false.
				robot.Hangup(reset);
				Assert.False(Await(robot.ConnectionChanges));
			}
		}

		[Fact]
		public void TellMeSomethingRaisesPositionUpdate()
		{
			// TellMeSomething needs no connection: the core is only created. For the argument
			// "anything" the test expects true and these fixed numbers.
			var core = NewCore();
			string got = null;
			core.PositionUpdateCallback += (x, y, z, rx, ry, rz, status, turn, done) => got = string.Join(",", x, y, z, rx, ry, rz, status, turn, done);
			Assert.True(core.TellMeSomething("anything"));
			Assert.Equal("1.1,2.2,3.3,45.5,90.9058,180.321,5,18,False", got);

			// A host in a comma-decimal locale gets the same numbers.
			var hostCulture = Thread.CurrentThread.CurrentCulture;
			// The asserts right after each call rely on the callback having run before
			// TellMeSomething returned, so switching only this thread's culture is enough.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			double first = 0;
			core.PositionUpdateCallback += (x, y, z, rx, ry, rz, status, turn, done) => first = x;
			core.TellMeSomething("anything");
			Thread.CurrentThread.CurrentCulture = hostCulture;
			Assert.Equal(1.1, first);
		}

		[Fact]
		public void ReceiverSurvivesSplitStrayAndMalformedInput()
		{
			using (var robot = new Robot())
			{
				var extAxes = new BlockingCollection<string>();
				var full = FullPositions(robot, extAxes);
				// The reply is split after 40 characters, with 300 ms between the parts, so the
				// core has to join a message that arrives across two reads. Next, leading noise
				// must be skipped. Finally, a malformed message must not stop the receiver, since
				// the following good reply still has to raise the event.
				var reply = "<RACData><MsgType>3</MsgType>" + State + "</RACData>";

				robot.Send(reply.Substring(0, 40));
				Thread.Sleep(300);
				robot.Send(reply.Substring(40));
				Assert.Equal("11,12,13,14,15,16,1,2,3,4,5,6.5,2,3,False", Await(full));

				robot.Send("noise" + reply);
				Assert.Equal("11,12,13,14,15,16,1,2,3,4,5,6.5,2,3,False", Await(full));

				robot.Send("<RACData><MsgType>3</Status></RACData>");
				Thread.Sleep(300);
				robot.Send(reply);
				Assert.Equal("11,12,13,14,15,16,1,2,3,4,5,6.5,2,3,False", Await(full));
			}
		}

		[Fact]
		public void PortAlreadyTakenFailsTheServerThread()
		{
			// Port 6008 is taken on all addresses before the core listens. Within 5 s IsConnected
			// must report false, with a state starting "Server Thread failed". The finally block
			// frees the port for later tests.
			var taken = new TcpListener(IPAddress.Any, 6008);
			taken.Start();
			try
			{
				var core = NewCore();
				core.ConnectAndListen();
				string state = "";
				for (int i = 0; i < 250 && !state.StartsWith("Server Thread failed"); i++, Thread.Sleep(20))
					core.IsConnected(ref state);
				Assert.False(core.IsConnected(ref state));
				Assert.StartsWith("Server Thread failed", state);
			}
			finally
			{
				taken.Stop();
			}
		}
	}
}
