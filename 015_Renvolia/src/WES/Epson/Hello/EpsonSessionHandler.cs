/*
 * Epson Hello session handler for one job queue and its EpsonWesInstance. It holds the
 * EpsonHelloDevice that reaches the device, a contacts manager created on first use, and error and
 * printer status properties. It builds absolute web and service URLs from routes of the
 * application stored in EpsonHelloHelper.App.
 */
using System;
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Queues;
using Renvolia.WES;
using Renvolia.Watchdoc.SpoolMonitor.WES.Epson.Hello;
using Renvolia.Diagnostics;

namespace Renvolia.WES.Epson.Hello
{
	public class EpsonSessionHandler : WesDeviceSessionHandler
	{
		private EpsonHelloDevice m_device;
		private Watchdoc.SpoolMonitor.WES.Epson.Hello.EpsonContactsManager m_contactsManager;

		private static readonly SiouxSink Sioux = new SiouxSink("WESEPSON", "EpsonSessionHandler");

		/// <summary>
		/// Takes the password from the instance, SSL from pod/device/ssl (default true), the port
		/// from pod/device/port and the serial from the queue's assets/serial. A null instance
		/// reaching this body raises ArgumentException.
		/// </summary>
		protected EpsonSessionHandler(JobQueue queue, string netPodId, EpsonWesInstance instance)
			: base(queue, netPodId, instance)
		{
			var conf = instance ?? throw new ArgumentException("Invalid instance type");
			m_device = new EpsonHelloDevice(queue.Context, Queue.IpAddress, conf?.DevicePassword, conf.ConfigNode.GetBoolean("pod/device/ssl", true), 10, 30, conf.ConfigNode.GetInt("pod/device/port"), queue.ConfigNode.GetString("assets/serial", null));
		}

		/// <summary>
		/// Uses the queue id as the NetPod id.
		/// </summary>
		public static EpsonSessionHandler CreateFromQueue(JobQueue queue, EpsonWesInstance instance)
		{
			Contract.NotNull(queue, nameof(queue));
			return new EpsonSessionHandler(queue, queue.Id, instance);
		}

		public override InstanceType Type => InstanceType.WesEpsonHello;

		/// <summary>
		/// Hides the base property behind the Epson type and throws InvalidCastException when the
		/// base instance is null or of another type.
		/// </summary>
		public new EpsonWesInstance WesInstance =>
			base.WesInstance as EpsonWesInstance ?? throw new InvalidCastException("Configuration problem, bad WES instance type or Initialization problem.");

		public override bool CanInitiateLogin => true;

		public override bool CanLimitFeatures => true;

		#region Fields ...

		public Renvolia.WES.Models.WesError Error { get; set; }

		public bool HasError { get; set; }

		public string ErrorMessage { get; set; }

		public string LastPrtStatus { get; set; }

		/// <summary>
		/// Counts as connected once LastAction differs from DateTime.MinValue.
		/// </summary>
		public override bool IsDeviceConnected => LastAction == DateTime.MinValue ? false : true;

		/// <summary>
		/// Builds a device only when m_device is null. This fallback always uses SSL, the
		/// instance's device/port key and no serial.
		/// </summary>
		public EpsonHelloDevice Device => m_device ?? (m_device = new EpsonHelloDevice(Context, Queue.IpAddress, WesInstance?.DevicePassword, true, 10, 30, WesInstance?.ConfigNode.GetInt("device/port"), null));

		public Watchdoc.SpoolMonitor.WES.Epson.Hello.EpsonContactsManager ContactsManager => m_contactsManager ?? (m_contactsManager = new EpsonContactsManager(Context, Queue, WesInstance));

		#endregion

		#region Navigation

		/// <summary>
		/// EpsonHelloHelper.CreateHandler must have run first, since App is null before then. The
		/// relative route path is then made absolute by the single-argument overload.
		/// </summary>
		public string GenerateFullUrl4Web(string controllerName, string actionName, object routeValues = null)
		{
			var path = EpsonHelloHelper.App.GenerateActionUrl(actionName, controllerName, routeValues);
			return GenerateFullUrl4Web(path);
		}

		public string GenerateFullUrl4Svc(string controllerName, string actionName, object routeValues = null)
		{
			var path = EpsonHelloHelper.App.GenerateActionUrl(actionName, controllerName, routeValues);
			return GenerateFullUrl4Svc(path);
		}

		#endregion

	}
}
