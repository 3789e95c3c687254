using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using VelveTix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelveTix.Tests
{
	// Plays the robot controller on 127.0.0.1:6008 against a LandaliaCore, as a host program uses it.
	public sealed class Robot : IDisposable
	{
		public const int Timeout = 5000;
		public readonly LandaliaCore Core = NewCore();
		public readonly BlockingCollection<bool> ConnectionChanges = new BlockingCollection<bool>();
		TcpClient client;
		NetworkStream stream;
		string pending = "";

		public Robot(bool connect = true)
		{
			Core.ConnectionStatusCallback += connected => ConnectionChanges.Add(connected);
			Core.ConnectAndListen();
			if (connect)
				Connect();
		}

		// Each LandaliaCore keeps NetworkOutputLog.txt open in its working directory, so each gets its own,
		// with the RACData.xml template that the build copies beside the tests.
		public static LandaliaCore NewCore()
		{
			var dir = Path.Combine(Path.GetTempPath(), "VelveTix.Tests", Guid.NewGuid().ToString());
			Directory.CreateDirectory(dir);
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RACData.xml"), Path.Combine(dir, "RACData.xml"));
			Environment.CurrentDirectory = dir;
			return new LandaliaCore();
		}

		public void Connect()
		{
			var until = DateTime.Now.AddMilliseconds(Timeout);
			while (true)
			{
				try
				{
					client = new TcpClient("127.0.0.1", 6008);
					break;
				}
				catch (SocketException) when (DateTime.Now < until)
				{
					Thread.Sleep(20);
				}
			}
			stream = client.GetStream();
			stream.ReadTimeout = Timeout;
		}

		// The next <RACData> message the library sent; null when it closed the connection.
		public XmlDocument Receive()
		{
			var buffer = new byte[4096];
			int end;
			while ((end = pending.IndexOf("</RACData>")) < 0)
			{
				int count = stream.Read(buffer, 0, buffer.Length);
				if (count == 0)
					return null;
				pending += Encoding.ASCII.GetString(buffer, 0, count);
			}
			end += "</RACData>".Length;
			var doc = new XmlDocument();
			doc.LoadXml(pending.Substring(0, end));
			pending = pending.Substring(end);
			return doc;
		}

		public void Send(string raw)
		{
			var bytes = Encoding.ASCII.GetBytes(raw);
			stream.Write(bytes, 0, bytes.Length);
		}

		// A reply of the given type carrying the given elements.
		public void Reply(int msgType, string elements = "")
		{
			Send("<RACData><MsgType>" + msgType + "</MsgType>" + elements + "</RACData>");
		}

		// A reset is how a failing network or a crashed controller ends the connection.
		public void Hangup(bool reset = false)
		{
			if (reset)
				client.Client.LingerState = new LingerOption(true, 0);
			client.Client.Close();
			client = null;
		}

		// The library ends its side after an abort and one more message from the robot.
		public void Dispose()
		{
			if (client != null && client.Connected)
			{
				try
				{
					Core.AbortRobotProgram();
					if (Receive() != null)
					{
						Reply(4);
						while (Receive() != null) { }
					}
				}
				catch (Exception) { }
				client.Close();
			}
		}

		public static void Expect(XmlDocument message, params object[] elements)
		{
			for (int i = 0; i < elements.Length; i += 2)
				Assert.Equal(elements[i] + "=" + elements[i + 1], elements[i] + "=" + message.GetElementsByTagName((string)elements[i])[0].InnerText);
		}

		public static T Await<T>(BlockingCollection<T> events)
		{
			Assert.True(events.TryTake(out T item, Timeout), "no event within the time");
			return item;
		}
	}
}
