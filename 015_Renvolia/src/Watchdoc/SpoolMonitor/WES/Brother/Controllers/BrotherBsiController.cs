/*
 * Answers the Brother device's panel with SerioCommands XML. Each action first resolves the
 * queue's session from the queueId argument and then reads the posted SerioEvent body. Login tries
 * a card, then a PUK, then a login with its PIN or password. A success sends ActivateLock with an
 * alias of the user, the user's rights and the address of JobFinAck, where the device later posts
 * its accounting. Choice lists the user's jobs or releases the selected ones. Logout and JobFinAck
 * answer with an empty command, and Screen wraps each UiScreen in DisplayForm and Script.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.WES.Brother.Controllers
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;
	using System.Xml;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Globalization.Wml;
	using Renvolia.Serialization.Xml;
	using Renvolia.Tools.Crystal;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;
	using Renvolia.Web.Views;
	using Renvolia.WES;
	using Renvolia.WES.Brother;
	using Renvolia.WES.Brother.BsiModels;
	using Renvolia.WES.Models;

	/// <summary>
	/// Serves the Brother device's panel: the login screen and the unlock of the device, the job
	/// list and the release of the selected jobs, the logout and the accounting of each finished
	/// job. The device posts its inputs as a SerioEvent and reads the SerioCommands answered.
	/// Every address takes the queueId argument set up on the device.
	/// </summary>
	[MvcController(ControllerName = "BrotherBsi", VirtualPath = "~/2.0/Xml")]
	public class BrotherBsiController : MvcController
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "BrotherBsiController");

		/// <summary>
		/// One writer is shared by all requests, and each answer opens its own builder from it.
		/// </summary>
		private static readonly CrystalXmlWriter s_writer = new CrystalXmlWriter("SerioCommands", null, null, "version=\"1.0\"", null, true);

		/// <summary>Longest user id that the device keeps in its accounting logs</summary>
		private const int UserIdMaxLength = 32;

		public BrotherBsiController(WatchdocContext watchdoc)
		{
			Contract.NotNull(watchdoc);
			this.Watchdoc = watchdoc;
		}

		public WatchdocContext Watchdoc { get; }

		/// <summary>Card, PUK, or login with its password or PIN, as the keyboard mode asks. A success unlocks the device with the user's rights.</summary>
		[HttpGetOrPost]
		public async Task<DspResult> Login()
		{
			// A session that cannot be found is shown on the panel as an error message, not
			// returned as a failed request.
			var (session, error) = await BrotherHelper.TryGetSessionHandler(this.Watchdoc, this.Request.Params["queueId"], this.Cancellation);
			if (error != null) return Screen(Message(error, UiInfoLevel.Error));

			session.CreateDeviceIfMissing();
			// The activity is noted for every login request, even one that only asks for the login
			// screen.
			session.NotifyDeviceActivity("login", this.Request.RemoteAddress);

			var doc = this.BodyAsXml();
			// Only the first value posted for each input is used, and an input that was not posted
			// reads as null, which chooses the branch below.
			string? card = GetValue(doc, MessageConsts.CardId);
			string? puk = GetValue(doc, MessageConsts.LoginPukId);
			string? login = GetValue(doc, MessageConsts.LoginLoginId);
			string? pin = GetValue(doc, MessageConsts.LoginPinId);
			string? password = GetValue(doc, MessageConsts.LoginPasswordId);

			WesError? err;
			// A card wins over a PUK, and a PUK over a login. With a login, a PIN wins over a
			// password. For example, login "jdoe" with only a password "x" gives loginpwd with
			// secret "x", and a login alone gives mode login with a null secret.
			if (card != null) (_, err) = await session.Login(LoginMode.card, card, null, null, this.Request.RemoteAddress, this.Cancellation);
			else if (puk != null) (_, err) = await session.Login(LoginMode.puk, puk, null, null, this.Request.RemoteAddress, this.Cancellation);
			else if (login != null) (_, err) = await session.Login(pin != null ? LoginMode.loginpin : password != null ? LoginMode.loginpwd : LoginMode.login, login, pin ?? password, null, this.Request.RemoteAddress, this.Cancellation);
			else return Screen(LoginScreen(session, null));

			// A call without an error that still leaves no user token counts as a refusal.
			if (err != null || session.UserToken == null)
			{
				if (Sioux.IsInfo) Sioux.Info($"Queue[{session.QueueId}] login refused: {err?.Reason}");
				// The refusal is shown in the screen's title, using Message or else Reason; when
				// both are null, the title falls back to the usual one.
				return Screen(LoginScreen(session, err?.Message ?? err?.Reason));
			}

			var builder = s_writer.OpenBuilder();
			var finAckUrl = session.GenerateFullUrl4Web(this.ActionUrl(nameof(JobFinAck), new { queueId = session.QueueId })!);
			// The alias is limited to UserIdMaxLength, and JobFinAck maps it back to the user
			// through DecodeAlias.
			new ActivateLock(session.GenerateAlias(session.UserToken, UserIdMaxLength), session.UserRights, finAckUrl).AppendToMessage(builder, "ActivateLock", 1);
			return Xml(builder);
		}

		/// <summary>Lists the user's jobs; the jobs selected in the list are released.</summary>
		[HttpGetOrPost]
		public async Task<DspResult> Choice()
		{
			var (session, error) = await BrotherHelper.TryGetSessionHandler(this.Watchdoc, this.Request.Params["queueId"], this.Cancellation);
			if (error != null) return Screen(Message(error, UiInfoLevel.Error));
			var wml = GetWml(session);
			// A panel with no connected user gets the login screen instead of the list.
			if (!session.IsUserConnected) return Screen(LoginScreen(session, null));

			// The user's jobs are read even when releasing, so the Where below drops any posted id
			// that is not one of this user's jobs.
			var (jobs, _) = await session.GetUserJobsSorted(null!, 0, 0, this.Cancellation);
			var selected = GetValues(this.BodyAsXml(), MessageConsts.SelectJobScr);
			if (selected.Count > 0)
			{
				var report = await session.UnblockJobs(jobs.Where(job => selected.Contains(job.JobId)), this.Cancellation);
				// A success reports the count of released jobs after the list's title; for
				// example, 3 released jobs give "<title>: 3".
				return report.HasErrors
					? Screen(Message(report.ErrorMessage ?? report.ErrorCode, UiInfoLevel.Error))
					: Screen(Message(wml.GetMessageRaw("wes/common/myprints") + ": " + report.UnblockedJobIds.Count, UiInfoLevel.Normal));
			}

			// The form posts back to Choice, so the next call carries the selection and releases
			// those jobs.
			var selection = new Selection { Id = MessageConsts.SelectJobScr, Multiple = true, MinSelectNum = 1 };
			// The single detail shown for each job is its logical page count, as text.
			selection.Items.AddRange(jobs.Select(job => new Item { Value = job.JobId, Label = new Label { AltText = job.Title }, Details = new List<string> { job.LogicalPages.ToString() } }));
			return Screen(new UiScreen
			{
				Title = wml.GetMessageRaw("wes/common/myprints"),
				IoScreen = new IoScreen { IoObject = new IoObject { Selection = selection } },
				Operation = new Operation { Type = OperationType.Submit, Action = session.GenerateFullUrl4Web(this.ActionUrl(nameof(Choice), new { queueId = session.QueueId })!) },
			});
		}

		/// <summary>Ends the user's session on the device.</summary>
		[HttpGetOrPost]
		public async Task<DspResult> Logout()
		{
			var (session, error) = await BrotherHelper.TryGetSessionHandler(this.Watchdoc, this.Request.Params["queueId"], this.Cancellation);
			if (error != null) return Screen(Message(error, UiInfoLevel.Error));
			await session.EndCurrentSessionAsync(this.Cancellation);
			return Xml(s_writer.OpenBuilder());
		}

		/// <summary>The device's report of the jobs of the last user, recorded as external jobs of the queue.</summary>
		[HttpPost]
		public async Task<DspResult> JobFinAck()
		{
			var (session, error) = await BrotherHelper.TryGetSessionHandler(this.Watchdoc, this.Request.Params["queueId"], this.Cancellation);
			if (error != null) return Screen(Message(error, UiInfoLevel.Error));
			var doc = this.BodyAsXml();
			// With no body, nothing is recorded, but the device still gets its empty
			// acknowledgement.
			var entries = doc == null ? null : BrotherHelper.ParseAccounting(doc, session.WesInstance.KeyboardDomain, session.DecodeAlias);
			if (entries != null) await session.AddExternalLogAsync(entries, this.Cancellation);
			return Xml(s_writer.OpenBuilder());
		}

		/// <summary>Fields of the keyboard mode: a PUK, a login with its PIN or password, or a login alone.</summary>
		private UiScreen LoginScreen(BrotherSessionHandler session, string? error)
		{
			var wml = GetWml(session);
			var io = new IoScreen();
			// Any mode other than "puk" shows the login field. Only "loginpin" and "loginpwd" add
			// a second, masked field.
			string mode = session.WesInstance.KeyboardMode.ToLowerInvariant();
			if (mode == "puk")
			{
				io.IoObjects.Add(new IoObject { Title = wml.GetMessageRaw("loginview/PUKCode"), TextArea = new TextArea { Id = MessageConsts.LoginPukId, Mask = true } });
			}
			else
			{
				io.IoObjects.Add(new IoObject { Title = wml.GetMessageRaw("loginview/login"), TextArea = new TextArea { Id = MessageConsts.LoginLoginId } });
				if (mode == "loginpin") io.IoObjects.Add(new IoObject { Title = wml.GetMessageRaw("loginview/PINCode"), NumericalArea = new NumericalArea { Id = MessageConsts.LoginPinId, Mask = true } });
				if (mode == "loginpwd") io.IoObjects.Add(new IoObject { Title = wml.GetMessageRaw("loginview/password"), TextArea = new TextArea { Id = MessageConsts.LoginPasswordId, Mask = true } });
			}
			return new UiScreen
			{
				InfoLevel = error == null ? null : UiInfoLevel.Error,
				Title = error ?? wml.GetMessageRaw("common/connexion"),
				IoScreen = io,
				Operation = new Operation { Type = OperationType.Submit, Action = session.GenerateFullUrl4Web(this.ActionUrl(nameof(Login), new { queueId = session.QueueId })!) },
			};
		}

		private static UiScreen Message(string text, UiInfoLevel level)
		{
			return new UiScreen { InfoLevel = level, IoScreen = new IoScreen { IoObject = new IoObject { Message = text } } };
		}

		private DspResult Screen(UiScreen screen)
		{
			var builder = s_writer.OpenBuilder();
			// Every screen reaches the device as a UiScreen inside Script inside DisplayForm.
			builder.BeginElement("DisplayForm", 1).BeginElement("Script", 2);
			screen.AppendToMessage(builder, "UiScreen", 3);
			builder.EndElement("Script", 2).EndElement("DisplayForm", 1);
			return Xml(builder);
		}

		private static WmlHelper GetWml(BrotherSessionHandler session)
		{
			// The session's culture comes before the language configured for the instance.
			string language = session.Culture ?? session.WesInstance.LanguageCode;
			return new WmlHelper(language, WmlMessages.CurrentApplication.GetLanguagePack(language, false));
		}

		/// <summary>Values that the device posts for the input of the given id</summary>
		private static List<string> GetValues(XmlDocument? doc, string id)
		{
			var values = new List<string>();
			// This selects the Value children of any element whose Id child equals the id. For
			// example, an Item with Id X and Values 1 and 2 gives ["1", "2"]. A null document
			// gives an empty list.
			var nodes = doc?.SelectNodes("//*[Id='" + id + "']/Value");
			if (nodes == null) return values;
			foreach (XmlNode node in nodes)
			{
				values.Add(node.InnerText);
			}
			return values;
		}

		private static string? GetValue(XmlDocument? doc, string id)
		{
			return GetValues(doc, id).FirstOrDefault();
		}
	}
}
