// Stand-in for the privileged service of the server (a Windows service this machine lacks), to which
// PrivilegedWorkerHttpClient posts each file that the server writes for a user (a scan to a folder):
// POST /file, the file as the body, its place in the headers WD_SHARED_FILE_PATH (a folder that must
// exist) and WD_USER_FILE_PATH (the rest of the path, whose folders it creates), both in base64 of
// UTF-8, and WD_OVERWRITE_IF_EXISTS. It writes the file with its own rights, on loopback.
// Usage: PrivilegedService [PORT] (5758, where the server calls it, by default)
using System;
using System.IO;
using System.Net;
using System.Text;

namespace PrivilegedService
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			string port = args.Length > 0 ? args[0] : "5758";
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			Console.WriteLine("Privileged service stand-in on port " + port);
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				int status = 200;
				string answer = "OK";
				try
				{
					if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/file") throw new FileServiceException(404, "Not found");
					string shared = Header(context.Request, "WD_SHARED_FILE_PATH"), user = Header(context.Request, "WD_USER_FILE_PATH");
					if (shared.Length == 0 && user.Length == 0) throw new FileServiceException(400, "No destination");
					// the shared folder is not created: only the user's part of the path is
					if (shared.Length > 0 && user.Length > 0 && !Directory.Exists(shared)) throw new FileServiceException(404, "Folder not found: " + shared);
					string target = user.Length == 0 ? shared : Path.Combine(shared, user);
					if (user.Length == 0 && !Directory.Exists(Path.GetDirectoryName(target))) throw new FileServiceException(404, "Folder not found: " + Path.GetDirectoryName(target));
					if (File.Exists(target) && !string.Equals(context.Request.Headers["WD_OVERWRITE_IF_EXISTS"], "True", StringComparison.OrdinalIgnoreCase)) throw new FileServiceException(409, "File exists: " + target);
					Directory.CreateDirectory(Path.GetDirectoryName(target));
					using (var file = File.Create(target)) context.Request.InputStream.CopyTo(file);
					Console.WriteLine(context.Request.Headers["WD_IDENTIFIER"] + " " + target);
				}
				catch (FileServiceException e)
				{
					(status, answer) = (e.Status, e.Message);
				}
				catch (Exception e)
				{
					(status, answer) = (500, e.Message);
				}
				context.Response.StatusCode = status;
				context.Response.ContentType = "text/plain";
				context.Response.Close(Encoding.UTF8.GetBytes(answer), false);
			}
		}

		private static string Header(HttpListenerRequest request, string name) => Encoding.UTF8.GetString(Convert.FromBase64String(request.Headers[name] ?? ""));
	}

	public sealed class FileServiceException : Exception
	{
		public FileServiceException(int status, string message) : base(message) { Status = status; }

		public int Status { get; }
	}
}
