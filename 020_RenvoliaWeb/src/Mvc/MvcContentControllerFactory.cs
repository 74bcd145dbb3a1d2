/*
 * Creates content controllers for a set of static folders registered under one controller name.
 * Folders are added through MapFolder or Map, and each path can be mapped only once. EnumActions
 * turns every registered folder into an action handler that points back to this factory. Each
 * request gets a new MvcContentController, which is disposed on release when it implements
 * IDisposable. The factory reports no virtual path or action URL of its own.
 */
using Renvolia.Diagnostics.Contracts;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;

namespace Renvolia.Web.Mvc
{
	using Renvolia.Web.Hosting;

	public class MvcContentControllerFactory : IMvcContentControllerFactory
	{
		private readonly string m_name;
		private readonly IDspContentProvider m_customProvider;
		private readonly List<MvcContentFolder> m_folders = new List<MvcContentFolder>();

		/// <summary>
		/// The counter is shared by all instances, so unnamed factories get distinct names such as
		/// "Content1" and "Content2". Interlocked keeps the increment consistent when factories are
		/// constructed concurrently.
		/// </summary>
		private static int s_idCounter;

		public MvcContentControllerFactory(string name = null, IDspContentProvider customProvider = null)
		{
			if (name == null) name = "Content" + Interlocked.Increment(ref s_idCounter);
			this.m_name = name;
			this.m_customProvider = customProvider;
		}

		public MvcContentFolder MapFolder(string path, string alias = null, string name = null, Func<IDspContentMetadata, TimeSpan?> expiration = null)
		{
			if (path == null) throw new ArgumentNullException("path");
			// The factory's custom provider is handed to every folder created here, so all of
			// those folders read from the same provider.
			var folder = new MvcContentFolder(path, this.m_customProvider) { Alias = alias, Name = name, ExpirationHandler = expiration };
			this.Map(folder);
			return folder;
		}

		public void Map(MvcContentFolder folder)
		{
			if (folder == null) throw new ArgumentNullException("folder");
			// The path comparison is ordinal and case-sensitive, so "/Content" and "/content"
			// count as different paths and both can be registered.
			if (m_folders.Any((f) => f.Path == folder.Path)) throw new InvalidOperationException(String.Format("Virtual path '{0}' is already mapped on this content factory", folder.Path));
			this.m_folders.Add(folder);
		}

		public Type ControllerType
		{
			get { return typeof(MvcContentController); }
		}

		public string ControllerName
		{
			get { return this.m_name; }
		}

		public string VirtualPath { get { return null; } }

		public bool IsReusable { get { return false; } }

		public IDspContentProvider CustomProvider
		{
			get { return this.m_customProvider; }
		}

		public ReadOnlyCollection<MvcContentFolder> Folders
		{
			// The returned collection wraps the live list, so folders mapped later show up in it
			// too.
			get { return m_folders.AsReadOnly(); }
		}

		public virtual MvcController CreateController(MvcControllerContext context)
		{
			return new MvcContentController();
		}

		public virtual void ReleaseController(MvcController controller)
		{
			var d = controller as IDisposable;
			if (d != null) d.Dispose();
		}

		public IList<IMvcAction> EnumActions()
		{
			return this.m_folders.Select<MvcContentFolder, IMvcAction>((folder) => new MvcContentActionHandler(this, folder)).ToList();
		}

		public string GetActionUrl(string action)
		{
			return null;
		}
	}
}
