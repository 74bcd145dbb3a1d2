/*
 * Builds XML fragments in the awd: namespace that describe server state, sessions, roles, web
 * instances, finishing templates, pricing schemes and PMV account rules, codes and accounts, and
 * exposes read-only server diagnostics through properties. Each Output method appends to a
 * StringBuilder the caller supplies, through the shared static s_builder, and writes no root
 * element, so the caller decides where each fragment sits. The list methods loop over
 * configuration nodes or manager enumerations and pass each item to a single-item writer: rules to
 * OutputPmvRuleInfo, codes to OutputPmvCodeInfo, user accounts to OutputPmvInfo, and pricing
 * dependencies to the Queues writers. Within every element, attributes must be written while the
 * opening tag is still unterminated, before the ">" or the self-closing end.
 */
using System;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	using System.ComponentModel;
	using System.Data;
	using System.Linq;
	using System.Text;
	using System.Xml;
	using Renvolia;
	using Renvolia.Authentication;
	using Renvolia.Globalization.Wml;
	using Renvolia.Payment.Pmv;
	using Renvolia.Tools.Crystal;
	using Renvolia.Web;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Instances;
	using Renvolia.Watchdoc.Pricings;
	using Renvolia.Watchdoc.Queues;

	public sealed partial class CrystalAWD : MarshalByRefObject, IDisposable
	{
		#region Properties...

		/// <summary>
		/// The server identity properties read Context on every get, so they reflect the current
		/// context and cache nothing here.
		/// </summary>
		public string ServerId
		{
			get { return Context.ServerId; }
		}

		public string ServerName
		{
			get { return Context.ServerName; }
		}

		public string ServerDns
		{
			get { return Context.ServerDns; }
		}

		public string ServerAliasDns
		{
			get { return Context.ServerAliasDns; }
		}

		/// <summary>
		/// Version, process name and PID come from static AWDSpoolMonitor members rather than from
		/// the context.
		/// </summary>
		public string ServerVersion
		{
			get { return AWDSpoolMonitor.ServerVersion; }
		}

		public string ServerProcess
		{
			get { return AWDSpoolMonitor.ServerProcessName; }
		}

		public int ServerPID
		{
			get { return AWDSpoolMonitor.ServerPID; }
		}

		/// <summary>
		/// The four load factors are averages read fresh from SystemLoadManager on each get;
		/// KernelLoadFactor maps to AverageSystemLoad.
		/// </summary>
		public float WatchdocLoadFactor
		{
			get { return SystemLoadManager.AverageWatchdocLoad; }
		}

		public float CpuLoadFactor
		{
			get { return SystemLoadManager.AverageCpuLoad; }
		}

		public float KernelLoadFactor
		{
			get { return SystemLoadManager.AverageSystemLoad; }
		}

		public float SpoolerLoadFactor
		{
			get { return SystemLoadManager.AverageSpoolerLoad; }
		}

		/// <summary>
		/// The value is the memory figure reported by AWDSpoolMonitor.ServiceUsedMemory, returned
		/// as a long.
		/// </summary>
		public long ServerMemory
		{
			get { return AWDSpoolMonitor.ServiceUsedMemory; }
		}

		/// <summary>
		/// Environment.Version gives the runtime version of the process that hosts this object, not
		/// the caller's.
		/// </summary>
		public string ServerCLRVersion
		{
			get { return Environment.Version.ToString(); }
		}

		/// <summary>
		/// Returns the same literal on every call and reads no state.
		/// </summary>
		public string CASDiagRemoting
		{
			get { return "TheCakeIsALie"; }
		}

		/// <summary>
		/// The class derives from MarshalByRefObject, so when it is reached through a remoting
		/// proxy this get runs in the hosting process and returns that machine's name.
		/// </summary>
		public string CASDiagEnvMachineName
		{
			get { return Environment.MachineName; }
		}

		#endregion

		/// <summary>
		/// Writes one self-closing awd:cost element. Both branches write the five price and cost
		/// settings from Context.Pricings; the only difference is that a non-admin instance also
		/// gets pay-for-printing.
		/// </summary>
		internal void OutputCostInfo(StringBuilder sb, string instance)
		{
			PricingManager Pricings = this.Context.Pricings;

			// The tag is left open so attributes can be appended; the "/>" at the end closes it.
			s_builder.Write(sb, "<awd:cost", 1);

			// A null instance is treated as the admin instance and takes the branch without
			// pay-for-printing.
			if (instance==null)
				instance = "$admin";

			if (instance != "$admin")
			{
				// pay-for-printing comes from the checkout configuration and is true when the key
				// is absent.
				s_builder.WriteAttribute(sb, "pay-for-printing", this.Context.ConfigCheckout.GetBoolean("pay-for-printing", true));
				s_builder.WriteAttribute(sb, "price-unit", Pricings.PriceUnit);
				s_builder.WriteAttribute(sb, "price-factor", Pricings.PriceFactor);
				s_builder.WriteAttribute(sb, "price-prec", Pricings.PricePrecision);
				s_builder.WriteAttribute(sb, "cost-unit", Pricings.CostUnit);
				s_builder.WriteAttribute(sb, "cost-prec", Pricings.CostPrecision);
			}
			else
			{
				s_builder.WriteAttribute(sb, "price-unit", Pricings.PriceUnit);
				s_builder.WriteAttribute(sb, "price-factor", Pricings.PriceFactor);
				s_builder.WriteAttribute(sb, "price-prec", Pricings.PricePrecision);
				s_builder.WriteAttribute(sb, "cost-unit", Pricings.CostUnit);
				s_builder.WriteAttribute(sb, "cost-prec", Pricings.CostPrecision);
			}

			s_builder.WriteLine(sb, "/>", 0);
		}

		/// <summary>
		/// Serializes a session token as a self-closing awd:token. session_id is written only when
		/// Token.IsValidKey accepts the key. Reference-typed fields with a null test are omitted
		/// when null, while instance, name, fullname, domain, ip, dns, issued, expires and culture
		/// are always written. The boolean flags appear only when true, so a reader must treat a
		/// missing flag as false.
		/// </summary>
		internal void OutputSessionInfo(StringBuilder sb, Token token)
		{
			s_builder.Write(sb, "<awd:token", 1);
			if (Token.IsValidKey(token.Key))
				s_builder.WriteAttribute(sb, "session_id", token.Key);
			s_builder.WriteAttribute(sb, "instance", token.Instance);
			if (token.Account!=null)
				s_builder.WriteAttribute(sb, "account", token.Account);
			if (token.Station!=null)
				s_builder.WriteAttribute(sb, "station", token.Station);
			if (token.Queue!=null)
				s_builder.WriteAttribute(sb, "queue", token.Queue);
			if (token.Password!=null)
				s_builder.WriteAttribute(sb, "password", token.Password);
			if (token.Code!=null)
				s_builder.WriteAttribute(sb, "code", token.Code);
			s_builder.WriteAttribute(sb, "name", token.Name);
			s_builder.WriteAttribute(sb, "fullname", token.FullName);
			if(token.AccountDisabled)
				s_builder.WriteAttribute(sb, "disabled", true);
			if (token.AccountExpired)
				s_builder.WriteAttribute(sb, "expired", true);
			if (token.EMail!=null)
				s_builder.WriteAttribute(sb, "email", token.EMail);
			if (token.NickName!=null)
				s_builder.WriteAttribute(sb, "pseudo", token.NickName);
			// The three codes go through WriteAttributeOptional instead of an explicit null test.
			s_builder.WriteAttributeOptional(sb, "puk-code", token.PukCode);
			s_builder.WriteAttributeOptional(sb, "pin-code", token.PinCode);
			s_builder.WriteAttributeOptional(sb, "print-password", token.PrintPassword);
			s_builder.WriteAttribute(sb, "domain", token.Domain);
			s_builder.WriteAttribute(sb, "ip", token.IP);
			s_builder.WriteAttribute(sb, "dns", token.DNS);
			if (token.IsAdmin)
				s_builder.WriteAttribute(sb, "isadmin", true);
			if (token.IsAnonymous)
				s_builder.WriteAttribute(sb, "isanonymous", true);
			if (token.IsAliased)
				s_builder.WriteAttribute(sb, "isaliased", true);
			s_builder.WriteAttribute(sb, "issued", token.Issued);
			s_builder.WriteAttribute(sb, "expires", token.Expires);
			s_builder.WriteAttribute(sb, "culture", token.Culture);
			s_builder.CloseTag(sb);
		}

		/// <summary>
		/// Unlike the token flags, every role attribute is always written as true or false, each
		/// computed by its own Roles predicate on the token.
		/// </summary>
		internal void OutputRolesInfo(StringBuilder sb, Token token)
		{
			s_builder.Write(sb, "<awd:roles", 1);
			s_builder.WriteAttribute(sb, "superuser", RolesIsAdminSystem(token));
			s_builder.WriteAttribute(sb, "admincost", RolesIsAdminCost(token));
			s_builder.WriteAttribute(sb, "adminusers", RolesIsAdminUsers(token));
			s_builder.WriteAttribute(sb, "managepmv", RolesIsManagePMV(token));
			s_builder.WriteAttribute(sb, "adminpmv", RolesIsAdminPMV(token));
			s_builder.WriteAttribute(sb, "stats", RolesIsAdminStats(token));
			s_builder.WriteAttribute(sb, "managequeues", RolesIsManageQueues(token));
			s_builder.WriteAttribute(sb, "adminqueues", RolesIsAdminQueues(token));
			s_builder.WriteAttribute(sb, "preview", RolesCanPreview(token));
			s_builder.WriteAttribute(sb, "archive", RolesIsAdminArchives(token));
			s_builder.WriteAttribute(sb, "viewuserprivacy", RolesIsAdminVisualisationUserPrivacy(token));
			// A missing License gives false through ?. and ??, so demo is written only when a
			// license exists and reports a demo version.
			if (Context.License?.IsDemoVersion ?? false)
				s_builder.WriteAttribute(sb, "demo", true);
			s_builder.WriteLine(sb, "/>", 1);
		}

		/// <summary>
		/// Describes one instance as awd:instance, with its settings as child elements. The id is
		/// checked with KTL.CheckIsValidXmlId before anything is written. "$admin" is built from
		/// system instance parameters with hard-coded defaults; any other id is built from that
		/// instance's configuration node.
		/// </summary>
		internal void OutputInstanceInfo(StringBuilder sb, string instanceId, string culture = null)
		{
			KTL.CheckIsValidXmlId(instanceId, null);

			s_builder.Write(sb, "<awd:instance", 1);
			s_builder.WriteAttribute(sb, "id", instanceId);

			// The admin path runs without the license and web-client checks that the other path
			// needs.
			if (instanceId=="$admin")
			{
				s_builder.WriteAttribute(sb, "type", "web");
				s_builder.WriteLine(sb, ">", 0);

				// Culture fallback order: the caller's value, then the system lang-code parameter,
				// then the application default culture. The resulting language pack is used only
				// to translate instance-name.
				if (String.IsNullOrEmpty(culture))
					culture = WebInstance.GetSystemInstanceParam(Context, "lang-code", WmlMessages.CurrentApplication.DefaultCulture);
				var translator = WmlMessages.CurrentApplication.GetLanguagePack(culture, false);

				// Only instance-name is translated; the other parameters are written as stored,
				// with defaults such as "FORM" for instance-login or "Admin" for title.
				s_builder.WriteTextNode(sb, "instance-name", translator.Translate(WebInstance.GetSystemInstanceParam(Context, "instance-name", "admin")), 2);
				s_builder.WriteTextNode(sb, "instance-login", WebInstance.GetSystemInstanceParam(Context, "instance-login", "FORM"), 2);
				s_builder.WriteTextNode(sb, "instance-login-ntlm", WebInstance.GetSystemInstanceParam(Context, "instance-login-ntlm", "true"), 2);
				s_builder.WriteTextNode(sb, "instance-login-auto", WebInstance.GetSystemInstanceParam(Context, "instance-login-auto", "false"), 2);
				s_builder.WriteTextNode(sb, "title", WebInstance.GetSystemInstanceParam(Context, "title", "Admin"), 2);
				s_builder.WriteTextNode(sb, "first-time", Context.IsFirstTime, 2);
				s_builder.WriteTextNode(sb, "lang-code", WebInstance.GetSystemInstanceParam(Context, "lang-code", WmlMessages.CurrentApplication.DefaultCulture), 2);
			}
			else
			{
				// Both checks throw InvalidOperationException with a message from the default
				// language pack (null culture). By then sb already holds the unterminated opening
				// tag with its id attribute.
				if (!Context.License.IsValid)
					throw new InvalidOperationException(WmlMessages.CurrentApplication.GetLanguagePack(null, false).GetMessage("license/invalid-or-expired") + " (err=" + Context.License.ErrorMessage + ")");
				if (!Context.IsWebClientEnabled)
					throw new InvalidOperationException(WmlMessages.CurrentApplication.GetLanguagePack(null, false).GetMessage("license/web-client"));

				// An unknown instance, or one whose configuration node does not exist, is logged
				// with the id escaped by Uri.EscapeDataString. It then gets error="notfound" and
				// the server id, is self-closed, and the method returns before the type attribute
				// and the closing tag.
				InstanceBase instance = Context.Instances.GetInstance(instanceId, false);
				if (instance==null || !instance.ConfigNode.Exists)
				{
					CrystalAWD.Sioux.Error("Remote call for unknown instance '" + Uri.EscapeDataString(instanceId) + "'");
					s_builder.WriteAttribute(sb, "error", "notfound");
					s_builder.WriteAttribute(sb, "server", Context.ServerId);
					s_builder.CloseTag(sb);
					return;
				}

				var node = instance.ConfigNode;
				// The type attribute defaults to "web" when the node has none; the ">" after it
				// opens the element for children.
				s_builder.WriteAttribute(sb, "type", node.GetString("type", "web"));
				s_builder.WriteLine(sb, ">", 0);

				// An empty culture first falls back to the node's lang-code, defaulting to
				// WmlMessages.DefaultCultureCode; if that is still null, the application default
				// culture is used.
				if (string.IsNullOrEmpty(culture)) culture = node.GetString("lang-code", WmlMessages.DefaultCultureCode);
				var translator = WmlMessages.CurrentApplication.GetLanguagePack(culture ?? WmlMessages.CurrentApplication.DefaultCulture, false);

				// Every child element of the configuration is copied in document order.
				// instance-name and title are rewritten as translated text nodes; any other child
				// is copied verbatim through OuterXml, attributes and descendants included.
				foreach (XmlNode subNode in node.SelectNodes("*"))
				{
					var name = subNode.Name;
					if (name == "instance-name")
					{
						s_builder.WriteTextNode(sb, "instance-name", translator.Translate(subNode.InnerText), 2);
					}
					else if (name == "title")
					{
						s_builder.WriteTextNode(sb, "title", translator.Translate(subNode.InnerText), 2);
					}
					else
					{
						s_builder.WriteLine(sb, subNode.OuterXml, 2);
					}
				}
			}

			// This closing tag is reached by the admin path and by a found instance, but not by
			// the notfound return.
			s_builder.WriteLine(sb, "</awd:instance>", 1);
		}

		internal void OutputListInstancesInfo(StringBuilder sb, bool extended, WmlLanguagePack wmlPack)
		{
			// on accede directement aux nodes de la configuration dans le manager
			var nodeInstances = Context.ConfigInstances.SelectNodes("instance");

			// One self-closing awd:instance is written per configured instance node, in
			// configuration order; with no nodes, only the empty wrapper is written.
			s_builder.WriteLine(sb, "<awd:instances>", 1);

			// on sort chaque portail
			foreach (XmlNode nodeInstance in nodeInstances)
			{
				// type defaults to "web" and a missing id becomes an empty string rather than
				// being skipped.
				String instanceType = KTL.GetAttribute(nodeInstance, "type", "web");
				s_builder.Write(sb, "<awd:instance", 2);
				s_builder.WriteAttribute(sb, "id", KTL.GetAttribute(nodeInstance, "id", String.Empty));
				s_builder.WriteAttribute(sb, "type", instanceType);
				// scan_enabled reads the enabled attribute of the scan child and is false when
				// that child or attribute is absent.
				s_builder.WriteAttribute(sb, "scan_enabled", KTL.GetAttributeBool(KTL.SelectSingleNode(nodeInstance, "scan"), "enabled", false));
				s_builder.WriteAttribute(sb, "name", wmlPack.Translate(KTL.GetTag(nodeInstance, "instance-name", String.Empty)));
				// device-type is written only for the "netpod" and "dsp" types.
				if (instanceType == "netpod" || instanceType == "dsp")
					s_builder.WriteAttribute(sb, "device-type", KTL.GetTag(nodeInstance, "device-type", String.Empty));

				// meta-datas
				if (extended)
				{
					// The extended metadata defaults to an empty guid, version 0,
					// DateTime.MinValue dates and a null etag; the dates and the etag go through
					// WriteAttributeOptional.
					s_builder.WriteAttribute(sb, "item-guid", KTL.GetAttribute(nodeInstance, "item-guid", String.Empty));
					s_builder.WriteAttribute(sb, "item-version", KTL.GetAttributeLong(nodeInstance, "item-version", 0L));
					s_builder.WriteAttributeOptional(sb, "item-modified", KTL.GetAttributeDate(nodeInstance, "item-modified", DateTime.MinValue));
					s_builder.WriteAttributeOptional(sb, "item-modified-utc", KTL.GetAttributeDate(nodeInstance, "item-modified-utc", DateTime.MinValue));
					s_builder.WriteAttributeOptional(sb, "item-etag", KTL.GetAttribute(nodeInstance, "item-etag", null));
				}

				s_builder.WriteLine(sb, "/>", 0);
			}
			s_builder.WriteLine(sb, "</awd:instances>", 1);
		}

		/// <summary>
		/// Lists finishing templates from the configuration as self-closing awd:finishing-template
		/// elements, optionally filtered to one type, using the same metadata pattern as the
		/// instance list.
		/// </summary>
		internal void OutputListFinishingTemplatesInfo(StringBuilder sb, bool extended, string specificType = null)
		{
			// on accede directement aux nodes de la configuration dans le manager
			var nodeFinishingTemplates = Context.ConfigFinishingTemplates.SelectNodes("finishing-template");

			s_builder.WriteLine(sb, "<awd:finishing-templates>", 1);
			foreach (XmlNode nodeFinishingTemplate in nodeFinishingTemplates)
			{
				// A template without a type attribute gets the default "IntputTray", so with a
				// filter it is kept only when specificType is exactly that string.
				String finishingTemplateType = KTL.GetAttribute(nodeFinishingTemplate, "type", "IntputTray");
				// A null specificType keeps every template; otherwise the comparison is ordinal
				// and case-sensitive, so "inputtray" would not match "IntputTray".
				if (specificType != null && finishingTemplateType != specificType)
					continue;

				s_builder.Write(sb, "<awd:finishing-template", 2);
				s_builder.WriteAttribute(sb, "id", KTL.GetAttribute(nodeFinishingTemplate, "id", String.Empty));
				s_builder.WriteAttribute(sb, "type", finishingTemplateType);
				s_builder.WriteAttribute(sb, "name", KTL.GetTag(nodeFinishingTemplate, "name", String.Empty));
				s_builder.WriteAttribute(sb, "description", KTL.GetTag(nodeFinishingTemplate, "description", String.Empty));

				// meta-datas
				if (extended)
				{
					s_builder.WriteAttribute(sb, "item-guid", KTL.GetAttribute(nodeFinishingTemplate, "item-guid", String.Empty));
					s_builder.WriteAttribute(sb, "item-version", KTL.GetAttributeLong(nodeFinishingTemplate, "item-version", 0L));
					s_builder.WriteAttributeOptional(sb, "item-modified", KTL.GetAttributeDate(nodeFinishingTemplate, "item-modified", DateTime.MinValue));
					s_builder.WriteAttributeOptional(sb, "item-modified-utc", KTL.GetAttributeDate(nodeFinishingTemplate, "item-modified-utc", DateTime.MinValue));
					s_builder.WriteAttributeOptional(sb, "item-etag", KTL.GetAttribute(nodeFinishingTemplate, "item-etag", null));
				}

				s_builder.WriteLine(sb, "/>", 0);
			}
			s_builder.WriteLine(sb, "</awd:finishing-templates>", 1);
		}

		/// <summary>
		/// Writes one awd:pricing element. Complex schemes get operation and base costs, simple
		/// schemes get six fixed costs (A4 and A3, each for black and white, color and paper). The
		/// element is self-closed unless segments or dependencies are requested.
		/// </summary>
		internal void OutputPricingInfo(StringBuilder sb, PricingScheme scheme, bool segments, bool dependencies, WmlLanguagePack  wmlPack)
		{
			s_builder.Write(sb, "<awd:pricing", 2);
			s_builder.WriteAttribute(sb, "id", scheme.Id);
			s_builder.WriteAttribute(sb, "name", wmlPack.Translate(scheme.Name));
			s_builder.WriteAttribute(sb, "description", wmlPack.Translate(scheme.Description));

			if (scheme.IsComplex)
			{
				// The color base cost is written only for color-aware schemes, and range only when
				// true; rounded is always written.
				s_builder.WriteAttribute(sb, "type", "complex");
				// pour pouvoir changer de nom, sans risquer de casser les scripts
				s_builder.WriteAttribute(sb, "operation-units", scheme.OperationCost);
				s_builder.WriteAttribute(sb, "base-units", scheme.BaseCost);
				if (scheme.IsColorAware)
					s_builder.WriteAttribute(sb, "base-units-color", scheme.BaseColorCost);
				// nouveau nom
				s_builder.WriteAttribute(sb, "operation-cost", scheme.OperationCost);
				s_builder.WriteAttribute(sb, "base-cost", scheme.BaseCost);
				if (scheme.IsColorAware)
					s_builder.WriteAttribute(sb, "base-cost-color", scheme.BaseColorCost);
				s_builder.WriteAttribute(sb, "rounded", scheme.IsRounded);
				if (scheme.IsRangeAware)
					s_builder.WriteAttribute(sb, "range", true);
			}
			else
			{
				// All six costs are always written; the color, format and paper flags appear only
				// when the scheme depends on that factor.
				s_builder.WriteAttribute(sb, "type", "simple");
				s_builder.WriteAttribute(sb, "a4bw", scheme.CostA4BW);
				s_builder.WriteAttribute(sb, "a3bw", scheme.CostA3BW);
				s_builder.WriteAttribute(sb, "a4col", scheme.CostA4Col);
				s_builder.WriteAttribute(sb, "a3col", scheme.CostA3Col);
				s_builder.WriteAttribute(sb, "a4paper", scheme.CostA4Paper);
				s_builder.WriteAttribute(sb, "a3paper", scheme.CostA3Paper);
				if (scheme.IsCostColorAware)
					s_builder.WriteAttribute(sb, "color", true);
				if (scheme.IsCostFormatAware)
					s_builder.WriteAttribute(sb, "format", true);
				if (scheme.IsCostPaperAware)
					s_builder.WriteAttribute(sb, "paper", true);
			}

			// Item metadata is written for both scheme types; global appears only when the
			// scheme's scope is not local.
			s_builder.WriteAttribute(sb, "item-guid", scheme.ItemGUID);
			s_builder.WriteAttribute(sb, "item-version", scheme.ItemVersion);
			s_builder.WriteAttributeOptional(sb, "item-modified", scheme.ItemLastModified);
			s_builder.WriteAttributeOptional(sb, "item-modified-utc", scheme.ItemLastModifiedUtc);
			s_builder.WriteAttributeOptional(sb, "item-etag", scheme.ItemEtag);
			s_builder.WriteAttributeOptional(sb, "item-owner", scheme.ItemOwner);
			if (!scheme.ItemScopeIsLocal)
				s_builder.WriteAttribute(sb, "global", true);

			// With neither option requested, the element is self-closed here and the closing tag
			// below is never written.
			if (!dependencies && !segments)
			{
				s_builder.CloseTag(sb);
				return;
			}

			s_builder.WriteLine(sb, ">", 0);

			// Segments need both the flag and a range-aware scheme, so asking for segments on a
			// non-range scheme yields an open and close pair with no segment children. pages and
			// coeff are copied as raw strings, empty when missing.
			if (segments && scheme.IsRangeAware)
			{
				XmlNodeList nodes = scheme.GetSegments();
				if (nodes != null)
				{
					foreach (XmlNode node in nodes)
					{
						s_builder.Write(sb, "<awd:segment", 3);
						s_builder.WriteAttribute(sb, "pages", KTL.GetAttribute(node, "pages", String.Empty));
						s_builder.WriteAttribute(sb, "coeff", KTL.GetAttribute(node, "coeff", String.Empty));
						s_builder.CloseTag(sb);
					}
				}
			}

			if (dependencies)
			{
				s_builder.WriteLine(sb, "<awd:dependencies>", 3);
				// Dependencies are written inside their own wrapper by
				// OutputPricingDependenciesInfo.
				this.OutputPricingDependenciesInfo(sb, scheme, wmlPack);
				s_builder.WriteLine(sb, "</awd:dependencies>", 3);
			}

			s_builder.WriteLine(sb, "</awd:pricing>", 2);
		}

		internal void OutputPricingDependenciesInfo(StringBuilder sb, PricingScheme scheme, WmlLanguagePack wmlPack)
		{
			// A null dependency list writes nothing, null entries are skipped, and entries that
			// are neither a queue nor a queue group are ignored silently.
			var objectDependencies = scheme.GetObjectDependencies();
			if (objectDependencies != null)
			{
				foreach (object dependency in objectDependencies)
				{
					if (dependency == null) continue;

					// IPrinterQueue is tested first, so an object that matches both types is
					// written as a queue, with CrystalQueueDetails.All.
					if (dependency is IPrinterQueue queue)
					{
						Queues.OutputQueueInfo(sb, queue, true, false, null, wmlPack, CrystalQueueDetails.All);
					}
					else if (dependency is PrinterQueueGroup group)
					{
						Queues.OutputQueueGroupInfo(sb, group, false, wmlPack);
					}
				}
			}
		}

		/// <summary>
		/// Writes one awd:account-rule. quota and margin appear only when the rule has them, and
		/// global only for a non-local scope.
		/// </summary>
		internal void OutputPmvRuleInfo(StringBuilder sb, PmvRule rule, bool withConfig, WmlLanguagePack wmlPack)
		{

			s_builder.Write(sb, "<awd:account-rule", 4);

			s_builder.WriteAttribute(sb, "id", rule.Id);
			s_builder.WriteAttribute(sb, "name", wmlPack.Translate(rule.Name));
			s_builder.WriteAttribute(sb, "description", wmlPack.Translate(rule.Description));
			s_builder.WriteAttribute(sb, "initial-value", rule.InitialValue);
			if (rule.HasQuota)
				s_builder.WriteAttribute(sb, "quota", rule.Quota);
			if (rule.HasMargin)
				s_builder.WriteAttribute(sb, "margin", rule.Margin);
			s_builder.WriteAttribute(sb, "threshold", rule.Threshold);
			s_builder.WriteAttribute(sb, "accounting", rule.IsAccounting);
			// Reset mode and schedule are written as the upper-case invariant form of the enum
			// name, so a member named Monthly would appear as "MONTHLY".
			s_builder.WriteAttribute(sb, "reset-mode", rule.ResetMode.ToString().ToUpperInvariant());
			s_builder.WriteAttribute(sb, "reset-value", rule.ResetValue);
			s_builder.WriteAttribute(sb, "reset-schedule", rule.ResetSchedule.ToString().ToUpperInvariant());
			s_builder.WriteAttribute(sb, "reset-period", rule.ResetPeriod);

			s_builder.WriteAttribute(sb, "item-guid", rule.ItemGUID);
			s_builder.WriteAttribute(sb, "item-version", rule.ItemVersion);
			s_builder.WriteAttributeOptional(sb, "item-modified", rule.ItemLastModified);
			s_builder.WriteAttributeOptional(sb, "item-modified-utc", rule.ItemLastModifiedUtc);
			s_builder.WriteAttributeOptional(sb, "item-etag", rule.ItemEtag);
			s_builder.WriteAttributeOptional(sb, "item-owner", rule.ItemOwner);
			if (!rule.ItemScopeIsLocal)
				s_builder.WriteAttribute(sb, "global", true);

			// With withConfig, the rule's configuration inner XML is inserted only when IsValid,
			// so an invalid rule yields an empty open and close pair. The closing tag uses Write,
			// so no line break follows it.
			if (withConfig)
			{
				s_builder.WriteLine(sb, ">", 0);
				if (rule.IsValid)
					s_builder.WriteLine(sb, rule.ConfigNode.InnerXml, 5);
				s_builder.Write(sb, "</awd:account-rule>", 4);
			}
			else
			{
				s_builder.CloseTag(sb);
			}
		}

		/// <summary>
		/// Wraps every rule from Context.Quotas.EnumPmvRules in awd:account-rules, in enumeration
		/// order; an empty enumeration leaves just the wrapper.
		/// </summary>
		internal void OutputPmvRulesInfo(StringBuilder sb, bool withConfig, WmlLanguagePack wmlPack)
		{
			var list = Context.Quotas.EnumPmvRules();


			s_builder.WriteLine(sb, "<awd:account-rules>", 1);
			foreach (var def in list)
			{
				OutputPmvRuleInfo(sb, def, withConfig, wmlPack);
			}
			s_builder.WriteLine(sb, "</awd:account-rules>", 1);
		}

		/// <summary>
		/// Mirrors OutputPmvRuleInfo for account codes, with group always written as a boolean and
		/// the same withConfig handling of the configuration inner XML.
		/// </summary>
		internal void OutputPmvCodeInfo(StringBuilder sb, PmvCode code, bool withConfig, WmlLanguagePack wmlPack)
		{

			s_builder.Write(sb, "<awd:account-code", 4);

			s_builder.WriteAttribute(sb, "id", code.Id);
			s_builder.WriteAttribute(sb, "name", wmlPack.Translate(code.Name));
			s_builder.WriteAttribute(sb, "description", wmlPack.Translate(code.Description));
			s_builder.WriteAttribute(sb, "group", code.IsGroup);

			s_builder.WriteAttribute(sb, "item-guid", code.ItemGUID);
			s_builder.WriteAttribute(sb, "item-version", code.ItemVersion);
			s_builder.WriteAttributeOptional(sb, "item-modified", code.ItemLastModified);
			s_builder.WriteAttributeOptional(sb, "item-modified-utc", code.ItemLastModifiedUtc);
			s_builder.WriteAttributeOptional(sb, "item-etag", code.ItemEtag);
			s_builder.WriteAttributeOptional(sb, "item-owner", code.ItemOwner);
			if (!code.ItemScopeIsLocal)
				s_builder.WriteAttribute(sb, "global", true);

			if (withConfig)
			{
				s_builder.WriteLine(sb, ">", 0);
				if (code.IsValid)
					s_builder.WriteLine(sb, code.ConfigNode.InnerXml, 5);
				s_builder.Write(sb, "</awd:account-code>", 4);
			}
			else
			{
				s_builder.CloseTag(sb);
			}
		}

		/// <summary>
		/// Wraps every code from Context.Quotas.EnumPmvCodes in awd:account-codes in enumeration
		/// order.
		/// </summary>
		internal void OutputPmvCodesInfo(StringBuilder sb, bool withConfig, WmlLanguagePack wmlPack)
		{
			var list = Context.Quotas.EnumPmvCodes();


			s_builder.WriteLine(sb, "<awd:account-codes>", 1);
			foreach (var code in list)
			{
				OutputPmvCodeInfo(sb, code, withConfig, wmlPack);
			}
			s_builder.WriteLine(sb, "</awd:account-codes>", 1);
		}

		/// <summary>
		/// Writes one awd:account for a PMV account: its values, optional quota and margin, state
		/// flags, owner, reset dates and, for a slave account, the master's figures under master-
		/// names. Pre-authorizations are nested only on request.
		/// </summary>
		internal void OutputPmvInfo(StringBuilder sb, IPmvAccount account, WmlLanguagePack wmlPack, bool includePreAuth = false)
		{

			s_builder.Write(sb, "<awd:account", 4);

			s_builder.WriteAttribute(sb, "id", account.Id);
			s_builder.WriteAttribute(sb, "name", wmlPack.Translate(account.Name));
			s_builder.WriteAttribute(sb, "type", account.Rule);
			s_builder.WriteAttribute(sb, "code", account.Code);
			s_builder.WriteAttribute(sb, "lastop", account.LastOperation);
			if (account.IsGroup) s_builder.WriteAttribute(sb, "group", true);
			s_builder.WriteAttribute(sb, "value", account.Value);
			s_builder.WriteAttribute(sb, "previousvalue", account.PreviousValue);
			if (account.HasQuota) s_builder.WriteAttribute(sb, "quota", account.Quota);
			if (account.HasMargin) s_builder.WriteAttribute(sb, "margin", account.Margin);
			s_builder.WriteAttribute(sb, "preauth", account.PreAuthorizationValue);
			s_builder.WriteAttribute(sb, "totalused", account.TotalUsed);
			s_builder.WriteAttribute(sb, "accounting", account.IsAccounting);
			if (account.IsLocked) s_builder.WriteAttribute(sb, "locked", true);
			// The empty state is named by accounting mode: an accounting account reports "full",
			// any other account reports "empty".
			if (account.IsEmpty) s_builder.WriteAttribute(sb, account.IsAccounting ? "full" : "empty", true);
			if (account.IsCritical) s_builder.WriteAttribute(sb, "critical", true);
			s_builder.WriteAttribute(sb, "domain", account.UserDomain);
			s_builder.WriteAttribute(sb, "user", account.UserName);
			s_builder.WriteAttribute(sb, "fullname", account.FullName);
			// DateTime.MinValue for the last reset and DateTime.MaxValue for the next reset mean
			// no date, and the attribute is left out.
			if (account.LastReset != DateTime.MinValue) s_builder.WriteAttribute(sb, "last-reset", account.LastReset);
			if (account.NextReset != DateTime.MaxValue) s_builder.WriteAttribute(sb, "reset", account.NextReset);

			// The master lookup is wrapped in a catch that discards the exception, so a failing or
			// null master yields error="MASTERNOTFOUND" and no master- attributes, and nothing
			// propagates out of this method.
			if (account.HasMaster)
			{
				s_builder.WriteAttribute(sb, "slave", true);

				IPmvAccount master = null;
				try
				{
					master = account.Master;
				}
				catch
				{
				}
				if (master == null)
				{
					s_builder.WriteAttribute(sb, "error", "MASTERNOTFOUND");
				}
				if (master != null)
				{
					s_builder.WriteAttribute(sb, "master-id", master.Id);
					s_builder.WriteAttribute(sb, "master-type", master.Rule);
					s_builder.WriteAttribute(sb, "master-lastop", master.LastOperation);
					s_builder.WriteAttribute(sb, "master-value", master.Value);
					s_builder.WriteAttribute(sb, "master-previousvalue", master.PreviousValue);
					if (master.HasQuota) s_builder.WriteAttribute(sb, "master-quota", master.Quota);
					if (master.HasMargin) s_builder.WriteAttribute(sb, "master-margin", master.Margin);
					s_builder.WriteAttribute(sb, "master-totalused", master.TotalUsed);
					s_builder.WriteAttribute(sb, "master-accounting", master.IsAccounting);
					if (master.IsLocked) s_builder.WriteAttribute(sb, "master-locked", true);
					if (master.IsEmpty) s_builder.WriteAttribute(sb, master.IsAccounting ? "master-full" : "master-empty", true);
					if (master.IsCritical) s_builder.WriteAttribute(sb, "master-critical", true);
					s_builder.WriteAttribute(sb, "master-domain", master.UserDomain);
					s_builder.WriteAttribute(sb, "master-user", master.UserName);
					s_builder.WriteAttribute(sb, "master-fullname", master.FullName);
					if (master.LastReset != DateTime.MinValue) s_builder.WriteAttribute(sb, "master-last-reset", master.LastReset);
					if (master.NextReset != DateTime.MaxValue) s_builder.WriteAttribute(sb, "master-reset", master.NextReset);
				}
			}

			// Pre-authorizations come from the bank manager for this account id. When the list is
			// null or empty, the account is self-closed just as without includePreAuth.
			if (includePreAuth)
			{
				//PreAuth sign
				var lstpreauth = Context.Bank.Manager.ListPreAuthorizations(account.Id);
				if (lstpreauth != null && lstpreauth.Count > 0)
				{
					// ">" ends the account's opening tag so the nested block can follow; the
					// account's closing tag is written after the block.
					s_builder.Write(sb, ">" + Environment.NewLine, 0);

					s_builder.Write(sb, "<preauthorizations", 0);
					s_builder.WriteAttribute(sb, "count", lstpreauth.Count);
					// count is the number of entries and total is the sum of their amounts, so two
					// entries of 2.5 and 1.5 give count=2 and total=4.
					s_builder.WriteAttribute(sb, "total", lstpreauth.Sum(pa => pa.Amount));
					s_builder.Write(sb, ">" + Environment.NewLine, 0);

					foreach (var item in lstpreauth)
					{
						s_builder.Write(sb, "<preauthorization", 0);
						s_builder.WriteAttribute(sb, "id", item.Id);
						s_builder.WriteAttribute(sb, "key", item.Key);
						s_builder.WriteAttribute(sb, "date", item.Date);
						s_builder.WriteAttribute(sb, "user", item.User);
						s_builder.WriteAttribute(sb, "pmvid", item.PmvId);
						s_builder.WriteAttribute(sb, "amount", item.Amount);
						s_builder.CloseTag(sb);
					}

					s_builder.Write(sb, "</preauthorizations>", 0);
					s_builder.Write(sb, "</awd:account>", 0);
				}
				else
				{
					s_builder.CloseTag(sb);
				}
			}
			else
			{
				s_builder.CloseTag(sb);
			}
		}

		/// <summary>
		/// Writes awd:accounts with the token user's PMV accounts. It writes nothing at all when
		/// the token's instance is unknown, when the payment mode is not one of the PMV modes, when
		/// the bank is not ready or when the token is anonymous.
		/// </summary>
		internal void OutputUserAccounts(StringBuilder sb, Token token, bool showLocked, WmlLanguagePack wmlPack)
		{
			var instance = Context.Instances[token.Instance];

			if (instance == null)
				return;

			//on regarde le mode de payment
			var instanceMode = instance.ConfigNode.GetString("payment-mode", "FREE").ToUpperInvariant();
			// The mode comes from the instance configuration, defaults to "FREE" and is
			// upper-cased first, so "pmv" matches "PMV".
			if (instanceMode == "PMV" || instanceMode == "SMARTCARDPMV" || instanceMode == "PMVFB")
			{
				//on ne regarde que si la banque a deja ete charge une premier fois
				//on enleve aussi si il y l'utilisateur est anonyme
				if (Context.Bank.IsReady && !token.IsAnonymous)
				{
					//on sort l'entete
					CrystalAWD.s_builder.WriteLine(sb, "<awd:accounts>", 1);
					//on sort le detail de chaque compte
					try
					{
						// An account is written only if it is unlocked or showLocked is set, and
						// only if WebInstance.InstanceCanViewAccount allows this instance to see
						// its code. OutputPmvInfo is called without pre-authorizations.
						var list = Context.Quotas.GetUserAccountList(token);
						foreach (var account in list)
						{
							if (showLocked || !account.IsLocked)
							{
								if (WebInstance.InstanceCanViewAccount(token.Instance, account.Code))
								{
									OutputPmvInfo(sb, account, wmlPack);
								}
							}
						}
					}
					catch (Exception e)
					{
						// An exception stops the remaining accounts and writes its message as an
						// awd:error text node; accounts already written stay, and the closing
						// wrapper is still written.
						CrystalAWD.s_builder.WriteTextNode(sb, "awd:error", e.Message, 2);
					}
					//on sort la dernier du tableau
					CrystalAWD.s_builder.WriteLine(sb, "</awd:accounts>", 1);
				}
			}
		}
	}
}
