// Stand-in for the robot controller: a device, not rebuilt here. It connects to the host program's
// LandaliaCore and answers each <RACData> command from its own state. It models no kinematics: pose
// and joints are the same six numbers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace RobotController
{
	static class Program
	{
		static readonly string[] Pose = { "XPos", "YPos", "ZPos", "APos", "BPos", "CPos" };
		static readonly string[] Joints = { "A1", "A2", "A3", "A4", "A5", "A6" };
		static readonly string[] ExtAxes = { "Ex1", "Ex2", "Ex3", "Ex4", "Ex5", "Ex6" };
		static readonly string[] Speeds = { "Velocity", "Acceleration", "JtVelocity", "JtAcceleration", "ExAxisVelocity", "ExAxisAcceleration" };

		static readonly Dictionary<string, string> state =
			Pose.Concat(Joints).Concat(new[] { "Status", "Turn" }).Concat(ExtAxes).Concat(Speeds).ToDictionary(tag => tag, tag => "0");
		static string[] toolFrame = { "0", "0", "0", "0", "0", "0" };
		static readonly Dictionary<int, string[]> frames = new Dictionary<int, string[]>();
		static NetworkStream stream;

		static int Main(string[] args)
		{
			string host = args.Length > 0 ? args[0] : "127.0.0.1";
			int port = args.Length > 1 ? int.Parse(args[1]) : 6008;
			TcpClient client = null;
			while (client == null)
			{
				try
				{
					client = new TcpClient(host, port);
				}
				catch (SocketException)
				{
					Thread.Sleep(200);
				}
			}
			Console.WriteLine("robot: connected to {0}:{1}", host, port);
			stream = client.GetStream();

			var buffer = new byte[4096];
			string pending = "";
			int count;
			while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
			{
				pending += Encoding.ASCII.GetString(buffer, 0, count);
				int start, end;
				while ((start = pending.IndexOf("<RACData>")) >= 0 && (end = pending.IndexOf("</RACData>", start)) >= 0)
				{
					end += "</RACData>".Length;
					string text = pending.Substring(start, end - start);
					pending = pending.Substring(end);
					Console.WriteLine("robot got:  " + Regex.Replace(text, @">\s+<", "><"));
					var message = new XmlDocument();
					message.LoadXml(text);
					Answer(message);
				}
			}
			Console.WriteLine("robot: connection closed");
			return 0;
		}

		static string[] Read(XmlDocument message, string[] tags)
		{
			return tags.Select(tag => message.GetElementsByTagName(tag)[0].InnerText).ToArray();
		}

		static void Keep(string[] tags, string[] values)
		{
			for (int i = 0; i < tags.Length; i++)
				state[tags[i]] = values[i];
		}

		static void Answer(XmlDocument message)
		{
			int msgType = int.Parse(Read(message, new[] { "MsgType" })[0]);
			switch (msgType)
			{
				case 3:
				case 12:
					Send(msgType);
					break;
				case 8:
					Keep(Pose, Read(message, Pose));
					Keep(Joints, Read(message, Pose));
					Keep(new[] { "Status", "Turn" }, Read(message, new[] { "Status", "Turn" }));
					Send(2);
					break;
				case 9:
					Keep(Pose, Read(message, Joints));
					Keep(Joints, Read(message, Joints));
					Send(2);
					break;
				case 20:
					Keep(ExtAxes, Read(message, ExtAxes));
					Send(2);
					break;
				case 10:
					Keep(Speeds, Read(message, Speeds));
					break;
				case 13:
					Send(13, Pose, Read(message, Joints));
					break;
				case 14:
					Send(14, Joints, Read(message, Pose));
					break;
				case 16:
					toolFrame = Read(message, Pose);
					break;
				case 15:
					Send(15, Pose, toolFrame);
					break;
				case 17:
				case 25:
					frames[int.Parse(Read(message, new[] { "ProgNum" })[0])] = Read(message, msgType == 17 ? Pose : Joints);
					Send(26);
					break;
				case 18:
				case 19:
					int last = int.Parse(Read(message, new[] { "ProgNum" })[0]) - 1;
					if (frames.ContainsKey(last))
					{
						Keep(Pose, frames[last]);
						Keep(Joints, frames[last]);
					}
					Send(2);
					break;
				case 11:
				case 6:
					Send(4);
					break;
			}
		}

		// Every answer carries the whole state, with the given elements in place of the state's own.
		static void Send(int msgType, string[] tags = null, string[] values = null)
		{
			var answer = new Dictionary<string, string>(state);
			for (int i = 0; tags != null && i < tags.Length; i++)
				answer[tags[i]] = values[i];
			string text = "<RACData><MsgType>" + msgType + "</MsgType>" +
				string.Concat(answer.Select(element => "<" + element.Key + ">" + element.Value + "</" + element.Key + ">")) + "</RACData>";
			Console.WriteLine("robot sent: " + text);
			var bytes = Encoding.ASCII.GetBytes(text);
			stream.Write(bytes, 0, bytes.Length);
		}
	}
}
