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

		public long ServerMemory
		{
			get { return AWDSpoolMonitor.ServiceUsedMemory; }
		}

		public string ServerCLRVersion
		{
			get { return Environment.Version.ToString(); }
		}

		public string CASDiagRemoting
		{
			get { return "TheCakeIsALie"; }
		}

		public string CASDiagEnvMachineName
		{
			get { return Environment.MachineName; }
		}

		#endregion

		internal void OutputCostInfo(StringBuilder sb, string instance)
		{
			PricingManager Pricings = this.Context.Pricings;

			var builder = CrystalAWD.s_builder;
			builder.Write(sb, "<awd:cost", 1);

			if (instance==null)
				instance = "$admin";

			if (instance != "$admin")
			{
				builder.WriteAttribute(sb, "pay-for-printing", this.Context.ConfigCheckout.GetBoolean("pay-for-printing", true));
				builder.WriteAttribute(sb, "price-unit", Pricings.PriceUnit);
				builder.WriteAttribute(sb, "price-factor", Pricings.PriceFactor);
				builder.WriteAttribute(sb, "price-prec", Pricings.PricePrecision);
				builder.WriteAttribute(sb, "cost-unit", Pricings.CostUnit);
				builder.WriteAttribute(sb, "cost-prec", Pricings.CostPrecision);
			}
			else
			{
				builder.WriteAttribute(sb, "price-unit", Pricings.PriceUnit);
				builder.WriteAttribute(sb, "price-factor", Pricings.PriceFactor);
				builder.WriteAttribute(sb, "price-prec", Pricings.PricePrecision);
				builder.WriteAttribute(sb, "cost-unit", Pricings.CostUnit);
				builder.WriteAttribute(sb, "cost-prec", Pricings.CostPrecision);
			}

			builder.WriteLine(sb, "/>", 0);
		}

		internal void OutputSessionInfo(StringBuilder sb, Token token)
		{
			CrystalXmlWriter builder = CrystalAWD.s_builder;
			builder.Write(sb, "<awd:token", 1);
			if (Token.IsValidKey(token.Key))
				builder.WriteAttribute(sb, "session_id", token.Key);
			builder.WriteAttribute(sb, "instance", token.Instance);
			if (token.Account!=null)
				builder.WriteAttribute(sb, "account", token.Account);
			if (token.Station!=null)
				builder.WriteAttribute(sb, "station", token.Station);
			if (token.Queue!=null)
				builder.WriteAttribute(sb, "queue", token.Queue);
			if (token.Password!=null)
				builder.WriteAttribute(sb, "password", token.Password);
			if (token.Code!=null)
				builder.WriteAttribute(sb, "code", token.Code);
			builder.WriteAttribute(sb, "name", token.Name);
			builder.WriteAttribute(sb, "fullname", token.FullName);
			if(token.AccountDisabled)
				builder.WriteAttribute(sb, "disabled", true);
			if (token.AccountExpired)
				builder.WriteAttribute(sb, "expired", true);
			if (token.EMail!=null)
				builder.WriteAttribute(sb, "email", token.EMail);
			if (token.NickName!=null)
				builder.WriteAttribute(sb, "pseudo", token.NickName);
			builder.WriteAttributeOptional(sb, "puk-code", token.PukCode);
			builder.WriteAttributeOptional(sb, "pin-code", token.PinCode);
			builder.WriteAttributeOptional(sb, "print-password", token.PrintPassword);
			builder.WriteAttribute(sb, "domain", token.Domain);
			builder.WriteAttribute(sb, "ip", token.IP);
			builder.WriteAttribute(sb, "dns", token.DNS);
			if (token.IsAdmin)
				builder.WriteAttribute(sb, "isadmin", true);
			if (token.IsAnonymous)
				builder.WriteAttribute(sb, "isanonymous", true);
			if (token.IsAliased)
				builder.WriteAttribute(sb, "isaliased", true);
			builder.WriteAttribute(sb, "issued", token.Issued);
			builder.WriteAttribute(sb, "expires", token.Expires);
			builder.WriteAttribute(sb, "culture", token.Culture);
			builder.CloseTag(sb);
		}

		internal void OutputRolesInfo(StringBuilder sb, Token token)
		{
			CrystalXmlWriter builder = CrystalAWD.s_builder;
			builder.Write(sb, "<awd:roles", 1);
			builder.WriteAttribute(sb, "superuser", RolesIsAdminSystem(token));
			builder.WriteAttribute(sb, "admincost", RolesIsAdminCost(token));
			builder.WriteAttribute(sb, "adminusers", RolesIsAdminUsers(token));
			builder.WriteAttribute(sb, "managepmv", RolesIsManagePMV(token));
			builder.WriteAttribute(sb, "adminpmv", RolesIsAdminPMV(token));
			builder.WriteAttribute(sb, "stats", RolesIsAdminStats(token));
			builder.WriteAttribute(sb, "managequeues", RolesIsManageQueues(token));
			builder.WriteAttribute(sb, "adminqueues", RolesIsAdminQueues(token));
			builder.WriteAttribute(sb, "preview", RolesCanPreview(token));
			builder.WriteAttribute(sb, "archive", RolesIsAdminArchives(token));
			builder.WriteAttribute(sb, "viewuserprivacy", RolesIsAdminVisualisationUserPrivacy(token));
			if (Context.License?.IsDemoVersion ?? false)
				builder.WriteAttribute(sb, "demo", true);
			builder.WriteLine(sb, "/>", 1);
		}

		internal void OutputInstanceInfo(StringBuilder sb, string instanceId, string culture = null)
		{
			KTL.CheckIsValidXmlId(instanceId, null);

			CrystalXmlWriter builder = CrystalAWD.s_builder;
			builder.Write(sb, "<awd:instance", 1);
			builder.WriteAttribute(sb, "id", instanceId);

			if (instanceId=="$admin")
			{
				builder.WriteAttribute(sb, "type", "web");
				builder.WriteLine(sb, ">", 0);

				if (String.IsNullOrEmpty(culture))
					culture = WebInstance.GetSystemInstanceParam(Context, "lang-code", WmlMessages.CurrentApplication.DefaultCulture);
				var translator = WmlMessages.CurrentApplication.GetLanguagePack(culture, false);

				builder.WriteTextNode(sb, "instance-name", translator.Translate(WebInstance.GetSystemInstanceParam(Context, "instance-name", "admin")), 2);
				builder.WriteTextNode(sb, "instance-login", WebInstance.GetSystemInstanceParam(Context, "instance-login", "FORM"), 2);
				builder.WriteTextNode(sb, "instance-login-ntlm", WebInstance.GetSystemInstanceParam(Context, "instance-login-ntlm", "true"), 2);
				builder.WriteTextNode(sb, "instance-login-auto", WebInstance.GetSystemInstanceParam(Context, "instance-login-auto", "false"), 2);
				builder.WriteTextNode(sb, "title", WebInstance.GetSystemInstanceParam(Context, "title", "Admin"), 2);
				builder.WriteTextNode(sb, "first-time", Context.IsFirstTime, 2);
				builder.WriteTextNode(sb, "lang-code", WebInstance.GetSystemInstanceParam(Context, "lang-code", WmlMessages.CurrentApplication.DefaultCulture), 2);
			}
			else
			{
				if (!Context.License.IsValid)
					throw new InvalidOperationException(WmlMessages.CurrentApplication.GetLanguagePack(null, false).GetMessage("license/invalid-or-expired") + " (err=" + Context.License.ErrorMessage + ")");
				if (!Context.IsWebClientEnabled)
					throw new InvalidOperationException(WmlMessages.CurrentApplication.GetLanguagePack(null, false).GetMessage("license/web-client"));

				InstanceBase instance = Context.Instances.GetInstance(instanceId, false);
				if (instance==null || !instance.ConfigNode.Exists)
				{
					CrystalAWD.Sioux.Error("Remote call for unknown instance '" + Uri.EscapeDataString(instanceId) + "'");
					builder.WriteAttribute(sb, "error", "notfound");
					builder.WriteAttribute(sb, "server", Context.ServerId);
					builder.CloseTag(sb);
					return;
				}

				var node = instance.ConfigNode;
				builder.WriteAttribute(sb, "type", node.GetString("type", "web"));
				builder.WriteLine(sb, ">", 0);

				if (string.IsNullOrEmpty(culture)) culture = node.GetString("lang-code", WmlMessages.DefaultCultureCode);
				var translator = WmlMessages.CurrentApplication.GetLanguagePack(culture ?? WmlMessages.CurrentApplication.DefaultCulture, false);

				foreach (XmlNode subNode in node.SelectNodes("*"))
				{
					var name = subNode.Name;
					if (name == "instance-name")
					{
						builder.WriteTextNode(sb, "instance-name", translator.Translate(subNode.InnerText), 2);
					}
					else if (name == "title")
					{
						builder.WriteTextNode(sb, "title", translator.Translate(subNode.InnerText), 2);
					}
					else
					{
						builder.WriteLine(sb, subNode.OuterXml, 2);
					}
				}
			}

			builder.WriteLine(sb, "</awd:instance>", 1);
		}

		internal void OutputListInstancesInfo(StringBuilder sb, bool extended, WmlLanguagePack wmlPack)
		{
			// on accede directement aux nodes de la configuration dans le manager
			var nodeInstances = Context.ConfigInstances.SelectNodes("instance");

			var builder = CrystalAWD.s_builder;
			builder.WriteLine(sb, "<awd:instances>", 1);

			// on sort chaque portail
			foreach (XmlNode nodeInstance in nodeInstances)
			{
				String instanceType = KTL.GetAttribute(nodeInstance, "type", "web");
				builder.Write(sb, "<awd:instance", 2);
				builder.WriteAttribute(sb, "id", KTL.GetAttribute(nodeInstance, "id", String.Empty));
				builder.WriteAttribute(sb, "type", instanceType);
				builder.WriteAttribute(sb, "scan_enabled", KTL.GetAttributeBool(KTL.SelectSingleNode(nodeInstance, "scan"), "enabled", false));
				builder.WriteAttribute(sb, "name", wmlPack.Translate(KTL.GetTag(nodeInstance, "instance-name", String.Empty)));
				if (instanceType == "netpod" || instanceType == "dsp")
					builder.WriteAttribute(sb, "device-type", KTL.GetTag(nodeInstance, "device-type", String.Empty));

				// meta-datas
				if (extended)
				{
					builder.WriteAttribute(sb, "item-guid", KTL.GetAttribute(nodeInstance, "item-guid", String.Empty));
					builder.WriteAttribute(sb, "item-version", KTL.GetAttributeLong(nodeInstance, "item-version", 0L));
					builder.WriteAttributeOptional(sb, "item-modified", KTL.GetAttributeDate(nodeInstance, "item-modified", DateTime.MinValue));
					builder.WriteAttributeOptional(sb, "item-modified-utc", KTL.GetAttributeDate(nodeInstance, "item-modified-utc", DateTime.MinValue));
					builder.WriteAttributeOptional(sb, "item-etag", KTL.GetAttribute(nodeInstance, "item-etag", null));
				}

				builder.WriteLine(sb, "/>", 0);
			}
			builder.WriteLine(sb, "</awd:instances>", 1);
		}

		internal void OutputListFinishingTemplatesInfo(StringBuilder sb, bool extended, string specificType = null)
		{
			// on accede directement aux nodes de la configuration dans le manager
			var nodeFinishingTemplates = Context.ConfigFinishingTemplates.SelectNodes("finishing-template");

			var builder = CrystalAWD.s_builder;
			builder.WriteLine(sb, "<awd:finishing-templates>", 1);
			foreach (XmlNode nodeFinishingTemplate in nodeFinishingTemplates)
			{
				String finishingTemplateType = KTL.GetAttribute(nodeFinishingTemplate, "type", "IntputTray");
				if (specificType != null && finishingTemplateType != specificType)
					continue;

				builder.Write(sb, "<awd:finishing-template", 2);
				builder.WriteAttribute(sb, "id", KTL.GetAttribute(nodeFinishingTemplate, "id", String.Empty));
				builder.WriteAttribute(sb, "type", finishingTemplateType);
				builder.WriteAttribute(sb, "name", KTL.GetTag(nodeFinishingTemplate, "name", String.Empty));
				builder.WriteAttribute(sb, "description", KTL.GetTag(nodeFinishingTemplate, "description", String.Empty));

				// meta-datas
				if (extended)
				{
					builder.WriteAttribute(sb, "item-guid", KTL.GetAttribute(nodeFinishingTemplate, "item-guid", String.Empty));
					builder.WriteAttribute(sb, "item-version", KTL.GetAttributeLong(nodeFinishingTemplate, "item-version", 0L));
					builder.WriteAttributeOptional(sb, "item-modified", KTL.GetAttributeDate(nodeFinishingTemplate, "item-modified", DateTime.MinValue));
					builder.WriteAttributeOptional(sb, "item-modified-utc", KTL.GetAttributeDate(nodeFinishingTemplate, "item-modified-utc", DateTime.MinValue));
					builder.WriteAttributeOptional(sb, "item-etag", KTL.GetAttribute(nodeFinishingTemplate, "item-etag", null));
				}

				builder.WriteLine(sb, "/>", 0);
			}
			builder.WriteLine(sb, "</awd:finishing-templates>", 1);
		}

		internal void OutputPricingInfo(StringBuilder sb, PricingScheme scheme, bool segments, bool dependencies, WmlLanguagePack  wmlPack)
		{
			CrystalXmlWriter builder = CrystalAWD.s_builder;
			builder.Write(sb, "<awd:pricing", 2);
			builder.WriteAttribute(sb, "id", scheme.Id);
			builder.WriteAttribute(sb, "name", wmlPack.Translate(scheme.Name));
			builder.WriteAttribute(sb, "description", wmlPack.Translate(scheme.Description));

			if (scheme.IsComplex)
			{
				builder.WriteAttribute(sb, "type", "complex");
				// pour pouvoir changer de nom, sans risquer de casser les scripts
				builder.WriteAttribute(sb, "operation-units", scheme.OperationCost);
				builder.WriteAttribute(sb, "base-units", scheme.BaseCost);
				if (scheme.IsColorAware)
					builder.WriteAttribute(sb, "base-units-color", scheme.BaseColorCost);
				// nouveau nom
				builder.WriteAttribute(sb, "operation-cost", scheme.OperationCost);
				builder.WriteAttribute(sb, "base-cost", scheme.BaseCost);
				if (scheme.IsColorAware)
					builder.WriteAttribute(sb, "base-cost-color", scheme.BaseColorCost);
				builder.WriteAttribute(sb, "rounded", scheme.IsRounded);
				if (scheme.IsRangeAware)
					builder.WriteAttribute(sb, "range", true);
			}
			else
			{
				builder.WriteAttribute(sb, "type", "simple");
				builder.WriteAttribute(sb, "a4bw", scheme.CostA4BW);
				builder.WriteAttribute(sb, "a3bw", scheme.CostA3BW);
				builder.WriteAttribute(sb, "a4col", scheme.CostA4Col);
				builder.WriteAttribute(sb, "a3col", scheme.CostA3Col);
				builder.WriteAttribute(sb, "a4paper", scheme.CostA4Paper);
				builder.WriteAttribute(sb, "a3paper", scheme.CostA3Paper);
				if (scheme.IsCostColorAware)
					builder.WriteAttribute(sb, "color", true);
				if (scheme.IsCostFormatAware)
					builder.WriteAttribute(sb, "format", true);
				if (scheme.IsCostPaperAware)
					builder.WriteAttribute(sb, "paper", true);
			}

			builder.WriteAttribute(sb, "item-guid", scheme.ItemGUID);
			builder.WriteAttribute(sb, "item-version", scheme.ItemVersion);
			builder.WriteAttributeOptional(sb, "item-modified", scheme.ItemLastModified);
			builder.WriteAttributeOptional(sb, "item-modified-utc", scheme.ItemLastModifiedUtc);
			builder.WriteAttributeOptional(sb, "item-etag", scheme.ItemEtag);
			builder.WriteAttributeOptional(sb, "item-owner", scheme.ItemOwner);
			if (!scheme.ItemScopeIsLocal)
				builder.WriteAttribute(sb, "global", true);

			if (!dependencies && !segments)
			{
				builder.CloseTag(sb);
				return;
			}

			builder.WriteLine(sb, ">", 0);

			if (segments && scheme.IsRangeAware)
			{
				XmlNodeList nodes = scheme.GetSegments();
				if (nodes != null)
				{
					foreach (XmlNode node in nodes)
					{
						builder.Write(sb, "<awd:segment", 3);
						builder.WriteAttribute(sb, "pages", KTL.GetAttribute(node, "pages", String.Empty));
						builder.WriteAttribute(sb, "coeff", KTL.GetAttribute(node, "coeff", String.Empty));
						builder.CloseTag(sb);
					}
				}
			}

			if (dependencies)
			{
				builder.WriteLine(sb, "<awd:dependencies>", 3);
				this.OutputPricingDependenciesInfo(sb, scheme, wmlPack);
				builder.WriteLine(sb, "</awd:dependencies>", 3);
			}

			builder.WriteLine(sb, "</awd:pricing>", 2);
		}

		internal void OutputPricingDependenciesInfo(StringBuilder sb, PricingScheme scheme, WmlLanguagePack wmlPack)
		{
			var objectDependencies = scheme.GetObjectDependencies();
			if (objectDependencies != null)
			{
				foreach (object dependency in objectDependencies)
				{
					if (dependency == null) continue;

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

		internal void OutputPmvRuleInfo(StringBuilder sb, PmvRule rule, bool withConfig, WmlLanguagePack wmlPack)
		{
			CrystalXmlWriter builder = CrystalAWD.s_builder;

			builder.Write(sb, "<awd:account-rule", 4);

			builder.WriteAttribute(sb, "id", rule.Id);
			builder.WriteAttribute(sb, "name", wmlPack.Translate(rule.Name));
			builder.WriteAttribute(sb, "description", wmlPack.Translate(rule.Description));
			builder.WriteAttribute(sb, "initial-value", rule.InitialValue);
			if (rule.HasQuota)
				builder.WriteAttribute(sb, "quota", rule.Quota);
			if (rule.HasMargin)
				builder.WriteAttribute(sb, "margin", rule.Margin);
			builder.WriteAttribute(sb, "threshold", rule.Threshold);
			builder.WriteAttribute(sb, "accounting", rule.IsAccounting);
			builder.WriteAttribute(sb, "reset-mode", rule.ResetMode.ToString().ToUpperInvariant());
			builder.WriteAttribute(sb, "reset-value", rule.ResetValue);
			builder.WriteAttribute(sb, "reset-schedule", rule.ResetSchedule.ToString().ToUpperInvariant());
			builder.WriteAttribute(sb, "reset-period", rule.ResetPeriod);

			builder.WriteAttribute(sb, "item-guid", rule.ItemGUID);
			builder.WriteAttribute(sb, "item-version", rule.ItemVersion);
			builder.WriteAttributeOptional(sb, "item-modified", rule.ItemLastModified);
			builder.WriteAttributeOptional(sb, "item-modified-utc", rule.ItemLastModifiedUtc);
			builder.WriteAttributeOptional(sb, "item-etag", rule.ItemEtag);
			builder.WriteAttributeOptional(sb, "item-owner", rule.ItemOwner);
			if (!rule.ItemScopeIsLocal)
				builder.WriteAttribute(sb, "global", true);

			if (withConfig)
			{
				builder.WriteLine(sb, ">", 0);
				if (rule.IsValid)
					builder.WriteLine(sb, rule.ConfigNode.InnerXml, 5);
				builder.Write(sb, "</awd:account-rule>", 4);
			}
			else
			{
				builder.CloseTag(sb);
			}
		}

		internal void OutputPmvRulesInfo(StringBuilder sb, bool withConfig, WmlLanguagePack wmlPack)
		{
			var list = Context.Quotas.EnumPmvRules();

			CrystalXmlWriter builder = CrystalAWD.s_builder;

			builder.WriteLine(sb, "<awd:account-rules>", 1);
			foreach (var def in list)
			{
				OutputPmvRuleInfo(sb, def, withConfig, wmlPack);
			}
			builder.WriteLine(sb, "</awd:account-rules>", 1);
		}

		internal void OutputPmvCodeInfo(StringBuilder sb, PmvCode code, bool withConfig, WmlLanguagePack wmlPack)
		{
			CrystalXmlWriter builder = CrystalAWD.s_builder;

			builder.Write(sb, "<awd:account-code", 4);

			builder.WriteAttribute(sb, "id", code.Id);
			builder.WriteAttribute(sb, "name", wmlPack.Translate(code.Name));
			builder.WriteAttribute(sb, "description", wmlPack.Translate(code.Description));
			builder.WriteAttribute(sb, "group", code.IsGroup);

			builder.WriteAttribute(sb, "item-guid", code.ItemGUID);
			builder.WriteAttribute(sb, "item-version", code.ItemVersion);
			builder.WriteAttributeOptional(sb, "item-modified", code.ItemLastModified);
			builder.WriteAttributeOptional(sb, "item-modified-utc", code.ItemLastModifiedUtc);
			builder.WriteAttributeOptional(sb, "item-etag", code.ItemEtag);
			builder.WriteAttributeOptional(sb, "item-owner", code.ItemOwner);
			if (!code.ItemScopeIsLocal)
				builder.WriteAttribute(sb, "global", true);

			if (withConfig)
			{
				builder.WriteLine(sb, ">", 0);
				if (code.IsValid)
					builder.WriteLine(sb, code.ConfigNode.InnerXml, 5);
				builder.Write(sb, "</awd:account-code>", 4);
			}
			else
			{
				builder.CloseTag(sb);
			}
		}

		internal void OutputPmvCodesInfo(StringBuilder sb, bool withConfig, WmlLanguagePack wmlPack)
		{
			var list = Context.Quotas.EnumPmvCodes();

			CrystalXmlWriter builder = CrystalAWD.s_builder;

			builder.WriteLine(sb, "<awd:account-codes>", 1);
			foreach (var code in list)
			{
				OutputPmvCodeInfo(sb, code, withConfig, wmlPack);
			}
			builder.WriteLine(sb, "</awd:account-codes>", 1);
		}

		internal void OutputPmvInfo(StringBuilder sb, IPmvAccount account, WmlLanguagePack wmlPack, bool includePreAuth = false)
		{
			CrystalXmlWriter builder = CrystalAWD.s_builder;

			builder.Write(sb, "<awd:account", 4);

			builder.WriteAttribute(sb, "id", account.Id);
			builder.WriteAttribute(sb, "name", wmlPack.Translate(account.Name));
			builder.WriteAttribute(sb, "type", account.Rule);
			builder.WriteAttribute(sb, "code", account.Code);
			builder.WriteAttribute(sb, "lastop", account.LastOperation);
			if (account.IsGroup) builder.WriteAttribute(sb, "group", true);
			builder.WriteAttribute(sb, "value", account.Value);
			builder.WriteAttribute(sb, "previousvalue", account.PreviousValue);
			if (account.HasQuota) builder.WriteAttribute(sb, "quota", account.Quota);
			if (account.HasMargin) builder.WriteAttribute(sb, "margin", account.Margin);
			builder.WriteAttribute(sb, "preauth", account.PreAuthorizationValue);
			builder.WriteAttribute(sb, "totalused", account.TotalUsed);
			builder.WriteAttribute(sb, "accounting", account.IsAccounting);
			if (account.IsLocked) builder.WriteAttribute(sb, "locked", true);
			if (account.IsEmpty) builder.WriteAttribute(sb, account.IsAccounting ? "full" : "empty", true);
			if (account.IsCritical) builder.WriteAttribute(sb, "critical", true);
			builder.WriteAttribute(sb, "domain", account.UserDomain);
			builder.WriteAttribute(sb, "user", account.UserName);
			builder.WriteAttribute(sb, "fullname", account.FullName);
			if (account.LastReset != DateTime.MinValue) builder.WriteAttribute(sb, "last-reset", account.LastReset);
			if (account.NextReset != DateTime.MaxValue) builder.WriteAttribute(sb, "reset", account.NextReset);

			if (account.HasMaster)
			{
				builder.WriteAttribute(sb, "slave", true);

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
					builder.WriteAttribute(sb, "error", "MASTERNOTFOUND");
				}
				if (master != null)
				{
					builder.WriteAttribute(sb, "master-id", master.Id);
					builder.WriteAttribute(sb, "master-type", master.Rule);
					builder.WriteAttribute(sb, "master-lastop", master.LastOperation);
					builder.WriteAttribute(sb, "master-value", master.Value);
					builder.WriteAttribute(sb, "master-previousvalue", master.PreviousValue);
					if (master.HasQuota) builder.WriteAttribute(sb, "master-quota", master.Quota);
					if (master.HasMargin) builder.WriteAttribute(sb, "master-margin", master.Margin);
					builder.WriteAttribute(sb, "master-totalused", master.TotalUsed);
					builder.WriteAttribute(sb, "master-accounting", master.IsAccounting);
					if (master.IsLocked) builder.WriteAttribute(sb, "master-locked", true);
					if (master.IsEmpty) builder.WriteAttribute(sb, master.IsAccounting ? "master-full" : "master-empty", true);
					if (master.IsCritical) builder.WriteAttribute(sb, "master-critical", true);
					builder.WriteAttribute(sb, "master-domain", master.UserDomain);
					builder.WriteAttribute(sb, "master-user", master.UserName);
					builder.WriteAttribute(sb, "master-fullname", master.FullName);
					if (master.LastReset != DateTime.MinValue) builder.WriteAttribute(sb, "master-last-reset", master.LastReset);
					if (master.NextReset != DateTime.MaxValue) builder.WriteAttribute(sb, "master-reset", master.NextReset);
				}
			}

			if (includePreAuth)
			{
				//PreAuth sign
				var lstpreauth = Context.Bank.Manager.ListPreAuthorizations(account.Id);
				if (lstpreauth != null && lstpreauth.Count > 0)
				{
					builder.Write(sb, ">" + Environment.NewLine, 0);

					builder.Write(sb, "<preauthorizations", 0);
					builder.WriteAttribute(sb, "count", lstpreauth.Count);
					builder.WriteAttribute(sb, "total", lstpreauth.Sum(pa => pa.Amount));
					builder.Write(sb, ">" + Environment.NewLine, 0);

					foreach (var item in lstpreauth)
					{
						builder.Write(sb, "<preauthorization", 0);
						builder.WriteAttribute(sb, "id", item.Id);
						builder.WriteAttribute(sb, "key", item.Key);
						builder.WriteAttribute(sb, "date", item.Date);
						builder.WriteAttribute(sb, "user", item.User);
						builder.WriteAttribute(sb, "pmvid", item.PmvId);
						builder.WriteAttribute(sb, "amount", item.Amount);
						builder.CloseTag(sb);
					}

					builder.Write(sb, "</preauthorizations>", 0);
					builder.Write(sb, "</awd:account>", 0);
				}
				else
				{
					builder.CloseTag(sb);
				}
			}
			else
			{
				builder.CloseTag(sb);
			}
		}

		internal void OutputUserAccounts(StringBuilder sb, Token token, bool showLocked, WmlLanguagePack wmlPack)
		{
			var instance = Context.Instances[token.Instance];

			if (instance == null)
				return;

			//on regarde le mode de payment
			var instanceMode = instance.ConfigNode.GetString("payment-mode", "FREE").ToUpperInvariant();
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
						CrystalAWD.s_builder.WriteTextNode(sb, "awd:error", e.Message, 2);
					}
					//on sort la dernier du tableau
					CrystalAWD.s_builder.WriteLine(sb, "</awd:accounts>", 1);
				}
			}
		}
	}
}
