namespace Renvolia.Watchdoc.SpoolMonitor
{
	using System;
	using System.Collections;
	using System.IO;
	using System.Runtime.Remoting;
	using System.Runtime.Remoting.Channels;
	using System.Runtime.Remoting.Channels.Tcp;
	using System.Threading;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Watchdoc.Queues;

	/// <summary>Starts the server from the configuration file named on the command line, until Ctrl+C or a "stop" line on the standard input</summary>
	public static class Program
	{

		public static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("Usage: mono Renvolia.exe path/to/config.xml");
				return 2;
			}

			// the trace goes under ./data/Logs of the working directory, since %TEMP% may not be set (the configuration's relative paths start from the application folder)
			string configPath = Path.GetFullPath(args[0]);
			SiouxTrace.DefaultLogPath = Path.GetFullPath(Path.Combine("data", "Logs", Oem.Watchdoc.ExecutableName + ".log"));
			SiouxTrace.AutoCreateFolder = true;
			SiouxTrace.Start();

			if (!Config.TryLoad(configPath, out var error))
			{
				Console.Error.WriteLine(error!.Message);
				return 1;
			}
			AWDSpoolMonitor.ConfigPath = configPath;

			var context = new WatchdocContext();
			// without the Windows spooler, the printers of the queues are in-memory devices (stubs/UniversalSpool)
			if (!HardwareInfo.IsWin32) context.PrintSystemGenerator = () => new UniversalSpool();
			context.InitAsync(inline: true, CancellationToken.None).GetAwaiter().GetResult();

			// Crystal, the remote administration API, is published over .NET Remoting
			var server = context.Server;
			var channel = new TcpChannel(new Hashtable { ["port"] = server.RemotingPort, ["bindTo"] = server.RemotingIP }, null, null);
			ChannelServices.RegisterChannel(channel, server.RemotingUseSSL);
			RemotingServices.Marshal(context.Crystal, server.RemotedObjectName);

			using (var stopping = new ManualResetEventSlim())
			{
				Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopping.Set(); };
				var input = new Thread(() =>
				{
					string line;
					while ((line = Console.ReadLine()) != null)
					{
						if (line.Trim().Equals("stop", StringComparison.OrdinalIgnoreCase)) { stopping.Set(); return; }
					}
				}) { IsBackground = true };
				input.Start();

				Console.WriteLine(Oem.Watchdoc.Name + " is running: press Ctrl+C, or type 'stop', to stop it.");
				Console.Out.Flush();
				stopping.Wait();
			}

			RemotingServices.Disconnect(context.Crystal);
			ChannelServices.UnregisterChannel(channel);
			context.Stop();
			SiouxTrace.Stop();
			// the process ends with the server, even while work of the thread pool still waits (Mono waits for it otherwise)
			Environment.Exit(0);
			return 0;
		}

	}

}
