// A host program's use of VelveTix: it prints every event of LandaliaCore while it drives the robot
// controller that connects on port 6008 through each job, then aborts and exits once the connection is closed.
using System;
using System.Threading;
using VelveTix;

namespace Example
{
	/// <summary>
	/// Step and Print do the host's console output; Main wires every callback and then runs the
	/// commands one after another.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// The values are joined with ", ", so each event prints as name(v1, v2, ...) in the order
		/// the callback passes them.
		/// </summary>
		static void Print(string name, params object[] values)
		{
			Console.WriteLine("host event: {0}({1})", name, string.Join(", ", values));
		}

		/// <summary>
		/// The command's bool result is discarded, and the 500 ms sleep gives the robot time to
		/// answer through the callbacks before the next command is sent.
		/// </summary>
		static void Step(string what, Func<bool> command)
		{
			Console.WriteLine("host: " + what);
			command();
			Thread.Sleep(500);
		}

		static int Main()
		{
			var core = new LandaliaCore();
			// Only the ConnectionStatus handler sets this, when it reports false, and Main waits
			// on it at the end.
			var closed = new ManualResetEvent(false);
			core.PositionUpdateCallback += (x, y, z, rx, ry, rz, status, turn, done) => Print("PositionUpdate", x, y, z, rx, ry, rz, status, turn, done);
			core.JointsUpdateCallback += (a1, a2, a3, a4, a5, a6, done) => Print("JointsUpdate", a1, a2, a3, a4, a5, a6, done);
			core.ExtAxesUpdateCallBack += (e1, e2, e3, e4, e5, e6, done) => Print("ExtAxesUpdate", e1, e2, e3, e4, e5, e6, done);
			core.FullPositionUpdateCallback += (a1, a2, a3, a4, a5, a6, x, y, z, rx, ry, rz, status, turn, done) =>
				Print("FullPositionUpdate", a1, a2, a3, a4, a5, a6, x, y, z, rx, ry, rz, status, turn, done);
			core.JointRangeInfoCallback += (j1m, j1p, j2m, j2p, j3m, j3p, j4m, j4p, j5m, j5p, j6m, j6p,
											j7m, j7p, j8m, j8p, j9m, j9p, j10m, j10p, j11m, j11p, j12m, j12p) =>
				Print("JointRangeInfo", j1m, j1p, j2m, j2p, j3m, j3p, j4m, j4p, j5m, j5p, j6m, j6p,
					  j7m, j7p, j8m, j8p, j9m, j9p, j10m, j10p, j11m, j11p, j12m, j12p);
			core.FrameWasAddedCallback += () => Print("FrameWasAdded");
			core.ForwardKinematicsCallback += (x, y, z, rx, ry, rz, status, turn) => Print("ForwardKinematics", x, y, z, rx, ry, rz, status, turn);
			core.InverseKinematicsCallback += (a1, a2, a3, a4, a5, a6) => Print("InverseKinematics", a1, a2, a3, a4, a5, a6);
			core.ToolFrameInfoCallback += (x, y, z, rx, ry, rz, a1, a2, a3, a4, a5, a6) => Print("ToolFrameInfo", x, y, z, rx, ry, rz, a1, a2, a3, a4, a5, a6);
			core.ConnectionStatusCallback += connected =>
			{
				Print("ConnectionStatus", connected);
				if (!connected)
					closed.Set();
			};

			// IsConnected is polled every 100 ms with no time limit, so Main waits here until the
			// robot has connected; state receives the text describing the connection.
			core.ConnectAndListen();
			string state = "";
			while (!core.IsConnected(ref state))
				Thread.Sleep(100);
			Console.WriteLine("host: " + state);

			Step("read the position", core.ReadFullRobotPosition);
			// These calls are wrapped in lambdas that return true so they fit Step's Func<bool>.
			Step("set the velocity to 25%", () => { core.SetVelocityPct(25); return true; });
			Step("drive to a position", () => core.DriveToRobotPosition(500, 10, 800, 0, 90, 0, 2, 0));
			Step("move the joints", () => core.MoveJoints(10, -20, 30, 0, 45, 90));
			Step("move the external axes", () => core.MoveExtAxes(100, 0, 0, 0, 0, 0));
			// Frames 0 and 1 are stored by index, and DoSpline(2) then runs through these two
			// frames.
			Step("add frame 0", () => core.AddFrameToArray(0, 400, 0, 700, 0, 90, 0, 2, 0));
			Step("add frame 1", () => core.AddFrameToArray(1, 450, 50, 700, 0, 90, 0, 2, 0));
			Step("run a spline through 2 frames", () => core.DoSpline(2));
			Step("forward kinematics", () => core.DoForwardKinematics(0, -90, 90, 0, 0, 0));
			Step("inverse kinematics", () => core.DoInverseKinematics(500, 0, 800, 0, 90, 0, 2, 0));
			Step("set the tool frame", () => core.SetRobotTCPFrameInRobotFlangeFrame(0, 0, 150, 0, 0, 0));
			Step("get the tool frame", core.GetRobotTCPFrameInRobotFlangeFrame);
			Step("get the joint ranges", core.GetJointRanges);
			// After the abort the robot's answer ends the connection, which raises
			// ConnectionStatus(false) and sets closed.
			Step("abort the robot program", () => { core.AbortRobotProgram(); return true; });

			// Main waits up to 10 s for the disconnect and returns 0 if it was reported, or 1 if
			// the time ran out.
			return closed.WaitOne(10000) ? 0 : 1;
		}
	}
}
