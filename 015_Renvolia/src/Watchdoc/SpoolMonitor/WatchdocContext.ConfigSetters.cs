/*
 * Each public method replaces one section of the shared configuration tree with XML submitted by a
 * caller. It parses the text, checks the root element's name and compares the result with the
 * stored section using KTL.DeepEquals. Only when the section differs, or does not yet exist, does
 * it copy the item metadata attributes and content, notify Server through ConfigHasChanged and
 * write an audit entry. Some sections also queue follow-up actions, such as restarting a service,
 * which run after the tree is updated; a non-fatal failure there is logged and makes the method
 * return true with a localized must-reboot warning. Config.Save runs on every call that gets past
 * parsing, even when nothing changed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.Globalization.Wml;
using Renvolia.Serialization;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.SpoolMonitor
{
	public partial class WatchdocContext : IWatchdocContext
	{
		// Methods
		public bool SetNotificationConfig(Renvolia.Authentication.Token token, string xml)
		{
			// flag becomes the return value: it is set to true only when a queued follow-up action
			// throws a non-fatal exception.
			bool flag = false;
			// Holds follow-up actions as (section name, action name, delegate), which run only
			// after the stored section has been replaced and the server notified.
			List<(string, string, Action)> item = new List<(string, string, Action)>();
			System.Xml.XmlDocument document = new System.Xml.XmlDocument();
			// Any parse failure, and the wrong-root case thrown inside the try, leaves through the
			// catch below, so every invalid input reaches the caller as an ArgumentException for
			// "xml".
			try {
				document.LoadXml(xml);
				if ((document.DocumentElement?.Name != "notifications")) throw new System.ArgumentException("root node 'notifications' expected", "xml");
			}
			catch( System.Exception ex ) {
				throw new System.ArgumentException("Invalid XML data: [" + ex.GetType().Name + "] " + ex.Message, "xml");
			}
			System.Xml.XmlNode notificationsNode = Renvolia.Configuration.Config.SelectSingleNode("notifications");
			// The existing schedules element is captured before the content is overwritten at the
			// InnerXml assignment, so it can be attached again afterwards.
			System.Xml.XmlNode oldChild = notificationsNode?.SelectSingleNode("schedules");
			// When the submitted section deeply equals the stored one, no attributes, audit entry
			// or follow-up action are produced, and the method only saves and returns false.
			if (( (notificationsNode == null) || !Renvolia.Tools.KTL.DeepEquals(notificationsNode, document.DocumentElement, true) )) {
				if( notificationsNode == null ) {
					notificationsNode = Renvolia.Configuration.Config.CreateNode("", "notifications");
				}
				System.Xml.XmlNode firstChild = document.DocumentElement;
				// Copies the submitted item metadata onto the stored section; attributes missing
				// from the submission fall back to null, 0 or DateTime.MinValue.
				Renvolia.Tools.KTL.SetAttribute(notificationsNode, "id", Renvolia.Tools.KTL.GetAttribute(firstChild, "id", null));
				// When the submission has no item-owner, the owner defaults to the master id read
				// from the domain configuration at slave/master/@id.
				Renvolia.Tools.KTL.SetAttribute(notificationsNode, "item-owner", Renvolia.Tools.KTL.GetAttribute(firstChild, "item-owner", this.ConfigDomain.GetString("slave/master/@id")));
				Renvolia.Tools.KTL.SetAttribute(notificationsNode, "item-guid", Renvolia.Tools.KTL.GetAttribute(firstChild, "item-guid", null));
				Renvolia.Tools.KTL.SetAttribute(notificationsNode, "item-etag", Renvolia.Tools.KTL.GetAttribute(firstChild, "item-etag", null));
				Renvolia.Tools.KTL.SetAttribute(notificationsNode, "item-version", Renvolia.Tools.KTL.GetAttributeLong(firstChild, "item-version", 0L));
				Renvolia.Tools.KTL.SetAttribute(notificationsNode, "item-modified", Renvolia.Tools.KTL.GetAttributeDate(firstChild, "item-modified", System.DateTime.MinValue));
				Renvolia.Tools.KTL.SetAttribute(notificationsNode, "item-modified-utc", Renvolia.Tools.KTL.GetAttributeDate(firstChild, "item-modified-utc", System.DateTime.MinValue));
				// This runs on the submitted root, not the stored node, before its inner XML is
				// copied at the next step, so whatever it adds is carried into the stored section.
				Renvolia.Tools.KTL.CreateNodeIfMissing(firstChild, "is-global", "true");
				// Replacing InnerXml discards every child the stored section had, which is why the
				// schedules element captured earlier is appended back.
				notificationsNode.InnerXml = firstChild.InnerXml;
				if( oldChild != null ) {
					// The stored schedules element is attached after the submitted content, so it
					// ends up as the last child of the section.
					notificationsNode.AppendChild(oldChild);
				}
				this.Server.ConfigHasChanged("notification", false);
				AuditConfigChanged("config/notifications/config was changed", token);
				// Server.Update is called here, before the follow-up action runs and before
				// Config.Save.
				this.Server.Update();
				// The follow-up restarts the notification manager, sends it a service test event
				// for this token, pauses 500 ms, and then blocks until the reports communicator
				// start has completed.
				item.Add(("notifications", "reboot_event_manager", delegate () {
					this.Notifications.Reboot();
					this.Notifications.SendServiceTestEvent(token);
					System.Threading.Thread.Sleep(500);
					Renvolia.Threading.Tasks.TaskHelpers.AwaitCompletion(this.StartReportsCommunicatorAsync(CancellationToken.None));
				}));
			}
			if( item.Count > 0 ) {
				// Each action runs in its own try, so one failing action does not stop the ones
				// after it; fatal exceptions are not caught by the filter and propagate, which
				// skips Config.Save.
				foreach( var deferred in item ) {
					if( Sioux.IsDebug ) {
						Sioux.Debug("Executing deferred action '" + deferred.Item2 + "' due to change in '" + deferred.Item1 + "' configuration section");
					}
					try {
						deferred.Item3();
						if( Sioux.IsInfo ) {
							Sioux.Info("Successfully performed action '" + deferred.Item2 + "' due to change in '" + deferred.Item1 + "' configuration section");
						}
					}
					catch( Exception e ) when ( !e.IsFatalError() ) {
						Sioux.Error("Failed to perform deferred action '" + deferred.Item2 + "' after change to '" + deferred.Item1 + "' configuration section!", e);
						flag = true;
					}
				}
			}
			// Saving happens after the follow-up actions, so a failed restart still persists the
			// new section; the true return only signals that a reboot is needed.
			Config.Save();
			if( flag ) {
				// The warning text is looked up in the language pack matching the caller token's
				// culture.
				Sioux.Warning(WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false).GetMessage("whiteboard/config/mustreboot"));
			}
			// True means at least one follow-up action failed; an unchanged section or a fully
			// successful update returns false.
			return flag;
		}

		/// <summary>
		/// Unlike the other setters, this one keeps the stored checkout element's existing children
		/// and writes only six known values plus the metadata attributes; no follow-up action is
		/// queued.
		/// </summary>
		public bool SetCurrencyConfig(Renvolia.Authentication.Token token, string xml)
		{
			bool errors = false;
			// 1. try load submitted Xml
			XmlDocument document = new XmlDocument();
			try {
				document.LoadXml(xml);
				// The submitted root must be named checkout, even though the change is announced
				// to the server under the name "currency".
				if( document.DocumentElement?.Name != "checkout" ) throw new System.ArgumentException("root node 'checkout' expected", "xml");
			}
			catch (System.Exception e) {
				throw new System.ArgumentException("Invalid XML data: [" + e.GetType().Name + "] " + e.Message, "xml");
			}
			// 2. use this Xml only of it doesn't have the same content as the existing section!
			XmlNode currency = Config.SelectSingleNode("checkout");
			if( (currency == null) || !KTL.DeepEquals(currency, document.DocumentElement, true) ) {
				// => create the entry if it is missing
				if (currency == null) {
					currency = Config.CreateNode("", "checkout");
				}
				// update item informations from submitted config
				XmlNode sourceOfInfos = document.DocumentElement;
				KTL.SetAttribute(currency, "id"             , KTL.GetAttribute(sourceOfInfos, "id", null));
				KTL.SetAttribute(currency, "item-owner"     , KTL.GetAttribute(sourceOfInfos, "item-owner", ConfigDomain.GetString("slave/master/@id")));
				KTL.SetAttribute(currency, "item-guid"      , KTL.GetAttribute(sourceOfInfos, "item-guid", null));
				KTL.SetAttribute(currency, "item-etag"		, KTL.GetAttribute(sourceOfInfos, "item-etag", null));
				KTL.SetAttribute(currency, "item-version"     , KTL.GetAttributeLong(sourceOfInfos, "item-version", 0));
				KTL.SetAttribute(currency, "item-modified"    , KTL.GetAttributeDate(sourceOfInfos, "item-modified", DateTime.MinValue));
				KTL.SetAttribute(currency, "item-modified-utc", KTL.GetAttributeDate(sourceOfInfos, "item-modified-utc", DateTime.MinValue));
				// Here CreateNodeIfMissing targets the stored node directly, because no InnerXml
				// copy follows in this method.
				KTL.CreateNodeIfMissing(currency, "is-global", "true");

				// Sanitize values before writing
				XmlNode priceFactorNode   = KTL.CreateNodeIfMissing(currency, "price-factor");
				XmlNode priceUnitNode     = KTL.CreateNodeIfMissing(currency, "price-unit");
				XmlNode priceDecimalsNode = KTL.CreateNodeIfMissing(currency, "price-precision");
				XmlNode costDecimalsNode  = KTL.CreateNodeIfMissing(currency, "cost-precision");
				XmlNode costUnitNode      = KTL.CreateNodeIfMissing(currency, "cost-unit");
				XmlNode costDebugNode     = KTL.CreateNodeIfMissing(currency, "pricing-debug");

				// Each value is read from the submitted document, and the third argument is used
				// when the tag is absent; for example, a submission holding only price-unit keeps
				// that value while price-factor gets 1, price-precision 1, cost-precision 2,
				// cost-unit "€" and pricing-debug "false".
				priceFactorNode.InnerText   = KTL.GetTag(document, "price-factor"   , StringConverters.ToString(1));
				priceUnitNode.InnerText     = KTL.GetTag(document, "price-unit"     , "u");
				priceDecimalsNode.InnerText = KTL.GetTag(document, "price-precision" , StringConverters.ToString(1));
				costDecimalsNode.InnerText  = KTL.GetTag(document, "cost-precision" , StringConverters.ToString(2));
				costUnitNode.InnerText      = KTL.GetTag(document, "cost-unit"      , "€");
				costDebugNode.InnerText     = KTL.GetTag(document, "pricing-debug"  , "false");

				// tell the config manager that it should reload its cache the next time an element is accessed.
				Server.ConfigHasChanged("currency", false);
				// The audit entry is written only when the section actually changed, after the
				// server has been told to reload.
				AuditConfigChanged("config/checkout was changed", token);
			}

			// Save config
			Config.Save();

			//return reboot
			if( false || errors ) {
				Sioux.Warning(WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false).GetMessage("whiteboard/config/mustreboot"));
			}
			return errors;
		}

		/// <summary>
		/// Follows the same parse, compare, replace and follow-up steps as SetNotificationConfig,
		/// for the telemetry section, with the telemetry sender restart as its follow-up.
		/// </summary>
		public bool SetTelemetryConfig(Renvolia.Authentication.Token token, string xml)
		{
			bool flag = false;
			List<(string, string, Action)> item = new List<(string, string, Action)>();
			XmlDocument document = new XmlDocument();
			try {
				document.LoadXml(xml);
				if ((document.DocumentElement?.Name != "telemetry")) throw new System.ArgumentException("root node 'telemetry' expected", "xml");
				// Password values in the submission are encrypted before the comparison below, so
				// DeepEquals compares against the encrypted form that is stored; a failure here is
				// also reported as invalid XML data.
				SecureConfig.UpdateXmlNodeWithPasswordEncryptedValue(document.DocumentElement);
			} catch( Exception ex ) {
				throw new ArgumentException("Invalid XML data: [" + ex.GetType().Name + "] " + ex.Message, "xml");
			}
			XmlNode telemetryNode = Config.SelectSingleNode("telemetry");
			if( ((telemetryNode == null) || !KTL.DeepEquals(telemetryNode, document.DocumentElement, true)) ) {
				if( telemetryNode == null )
					telemetryNode = Config.CreateNode("", "telemetry");
				XmlNode firstChild = document.DocumentElement;
				KTL.SetAttribute(telemetryNode, "id", KTL.GetAttribute(firstChild, "id", null));
				KTL.SetAttribute(telemetryNode, "item-owner", KTL.GetAttribute(firstChild, "item-owner", this.ConfigDomain.GetString("slave/master/@id")));
				KTL.SetAttribute(telemetryNode, "item-guid", KTL.GetAttribute(firstChild, "item-guid", null));
				KTL.SetAttribute(telemetryNode, "item-etag", KTL.GetAttribute(firstChild, "item-etag", null));
				KTL.SetAttribute(telemetryNode, "item-version", KTL.GetAttributeLong(firstChild, "item-version", 0L));
				KTL.SetAttribute(telemetryNode, "item-modified", KTL.GetAttributeDate(firstChild, "item-modified", DateTime.MinValue));
				KTL.SetAttribute(telemetryNode, "item-modified-utc", KTL.GetAttributeDate(firstChild, "item-modified-utc", DateTime.MinValue));
				KTL.CreateNodeIfMissing(firstChild, "is-global", "true");
				// The whole content of the stored telemetry section is replaced, so children that
				// were not submitted are dropped.
				telemetryNode.InnerXml = firstChild.InnerXml;
				this.Server.ConfigHasChanged("telemetry", false);
				this.AuditConfigChanged("config/telemetry was changed", token);
				// The restart blocks until StartTelemetryIfPossibleAsync completes; an exception
				// it raises sets flag, and the method returns true.
				item.Add(("telemetry", "restart_telemetry_sender", delegate () {
					Renvolia.Threading.Tasks.TaskHelpers.AwaitCompletion(StartTelemetryIfPossibleAsync(CancellationToken.None));
				}));
			}
			if( (item.Count > 0) ) {
				foreach( var deferred in item ) {
					if( WatchdocContext.Sioux.IsDebug )
						WatchdocContext.Sioux.Debug("Executing deferred action '" + deferred.Item2 + "' due to change in '" + deferred.Item1 + "' configuration section");
					try {
						deferred.Item3();
						if( WatchdocContext.Sioux.IsInfo )
							WatchdocContext.Sioux.Info("Successfully performed action '" + deferred.Item2 + "' due to change in '" + deferred.Item1 + "' configuration section");
					} catch( Exception e ) when (!e.IsFatalError()) {
						WatchdocContext.Sioux.Error("Failed to perform deferred action '" + deferred.Item2 + "' after change to '" + deferred.Item1 + "' configuration section!", e);
						flag = true;
					}
				}
			}
			Config.Save();
			if( flag )
				WatchdocContext.Sioux.Warning(WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false).GetMessage("whiteboard/config/mustreboot"));
			// True only when restarting the telemetry sender failed with a non-fatal error.
			return flag;
		}

		public bool SetPasswordEncryption(Renvolia.Authentication.Token token, string xml)
		{
			bool flag = false;
			List<(string, string, Action)> item = new List<(string, string, Action)>();
			XmlDocument document = new XmlDocument();
			try {
				document.LoadXml(xml);
				if ((document.DocumentElement?.Name != "password-encryption")) throw new System.ArgumentException("root node 'password-encryption' expected", "xml");
				SecureConfig.UpdateXmlNodeWithPasswordEncryptedValue(document.DocumentElement);
			} catch( Exception ex ) {
				throw new ArgumentException("Invalid XML data: [" + ex.GetType().Name + "] " + ex.Message, "xml");
			}
			// This section sits under the general configuration node rather than at the root of
			// Config, and a missing one is created at general/password-encryption.
			XmlNode encryptionNode = this.ConfigGeneral.Node.SelectSingleNode("password-encryption");
			// The new enabled and algorithm values come from the submission and default to false
			// and "plain".
			bool enabled = KTL.GetTagBool(document, "enabled", false);
			string algorithm = KTL.GetTag(document, "algorithm", "plain");
			// Both comparisons read the stored node before it is overwritten below, so they see
			// the previous settings.
			bool enabledChanged = KTL.GetTagBool(encryptionNode, "enabled", false) != enabled;
			bool algorithmChanged = KTL.GetTag(encryptionNode, "algorithm", "plain") != algorithm;
			if( ((encryptionNode == null) || !KTL.DeepEquals(encryptionNode, document.DocumentElement, true)) ) {
				if( encryptionNode == null )
					encryptionNode = Config.CreateNode("", "general/password-encryption");
				XmlNode firstChild = document.DocumentElement;
				KTL.SetAttribute(encryptionNode, "id", KTL.GetAttribute(firstChild, "id", null));
				KTL.SetAttribute(encryptionNode, "item-owner", KTL.GetAttribute(firstChild, "item-owner", this.ConfigDomain.GetString("slave/master/@id")));
				KTL.SetAttribute(encryptionNode, "item-guid", KTL.GetAttribute(firstChild, "item-guid", null));
				KTL.SetAttribute(encryptionNode, "item-etag", KTL.GetAttribute(firstChild, "item-etag", null));
				KTL.SetAttribute(encryptionNode, "item-version", KTL.GetAttributeLong(firstChild, "item-version", 0L));
				KTL.SetAttribute(encryptionNode, "item-modified", KTL.GetAttributeDate(firstChild, "item-modified", DateTime.MinValue));
				KTL.SetAttribute(encryptionNode, "item-modified-utc", KTL.GetAttributeDate(firstChild, "item-modified-utc", DateTime.MinValue));
				KTL.CreateNodeIfMissing(firstChild, "is-global", "true");
				encryptionNode.InnerXml = firstChild.InnerXml;
				this.Server.ConfigHasChanged("aes", false);
				this.AuditConfigChanged("config/general/password-encryption was changed", token);
			}
			// Since && binds tighter than ||, the encryption status changes when enabled toggles,
			// or when encryption is currently on and the algorithm differs; for example, moving
			// from plain to another algorithm while encryption stays off makes no call.
			if( (enabledChanged || this.SecureConfig.IsEnabled && algorithmChanged) )
				this.SecureConfig.ChangePasswordEncryptionStatus(enabled, algorithm, null);
			if( item.Count > 0 ) {
				foreach( var deferred in item ) {
					if( WatchdocContext.Sioux.IsDebug )
						WatchdocContext.Sioux.Debug("Executing deferred action '" + deferred.Item2 + "' due to change in '" + deferred.Item1 + "' configuration section");
					try {
						deferred.Item3();
						if( WatchdocContext.Sioux.IsInfo )
							WatchdocContext.Sioux.Info("Successfully performed action '" + deferred.Item2 + "' due to change in '" + deferred.Item1 + "' configuration section");
					} catch( Exception e ) when (!e.IsFatalError()) {
						WatchdocContext.Sioux.Error("Failed to perform deferred action '" + deferred.Item2 + "' after change to '" + deferred.Item1 + "' configuration section!", e);
						flag = true;
					}
				}
			}
			Config.Save();
			if( flag )
				WatchdocContext.Sioux.Warning(WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false).GetMessage("whiteboard/config/mustreboot"));
			return flag;
		}

		/// <summary>
		/// Applies the same parse, compare and replace steps to the izly section, with password
		/// values encrypted before comparing.
		/// </summary>
		public bool SetIzlyConfig(Renvolia.Authentication.Token token, string xml)
		{
			bool flag = false;
			// The tuple elements are named here, so the loop below reads Section, Action and
			// Delegate instead of Item1 to Item3.
			var list = new List<(string Section, string Action, Action Delegate)>();

			var doc = new XmlDocument();
			try
			{
				doc.LoadXml(xml);
				if ((doc.DocumentElement?.Name != "izly")) throw new System.ArgumentException("root node 'izly' expected", "xml");
				SecureConfig.UpdateXmlNodeWithPasswordEncryptedValue(doc.DocumentElement);
			}
			catch (Exception ex)
			{
				throw new ArgumentException("Invalid XML data: [" + ex.GetType().Name + "] " + ex.Message, "xml");
			}

			XmlNode izlyNode = Config.SelectSingleNode("izly");
			if (izlyNode == null || !KTL.DeepEquals(izlyNode, doc.DocumentElement, true))
			{
				if (izlyNode == null)
				{
					izlyNode = Config.CreateNode("", "izly");
				}

				XmlNode child = doc.DocumentElement;
				KTL.SetAttribute(izlyNode, "id", KTL.GetAttribute(child, "id", null));
				KTL.SetAttribute(izlyNode, "item-owner", KTL.GetAttribute(child, "item-owner", this.ConfigDomain.GetString("slave/master/@id")));
				KTL.SetAttribute(izlyNode, "item-guid", KTL.GetAttribute(child, "item-guid", null));
				KTL.SetAttribute(izlyNode, "item-etag", KTL.GetAttribute(child, "item-etag", null));
				KTL.SetAttribute(izlyNode, "item-version", KTL.GetAttributeLong(child, "item-version", 0));
				KTL.SetAttribute(izlyNode, "item-modified", KTL.GetAttributeDate(child, "item-modified", DateTime.MinValue));
				KTL.SetAttribute(izlyNode, "item-modified-utc", KTL.GetAttributeDate(child, "item-modified-utc", DateTime.MinValue));
				// The marker is added on the submitted root so that the InnerXml copy on the next
				// line includes it.
				KTL.CreateNodeIfMissing(child, "is-global", "true");
				izlyNode.InnerXml = child.InnerXml;

				// Server.ConfigHasChanged is called only after the stored izly content has been
				// replaced, so the reload sees the new values.
				Server.ConfigHasChanged("izly", false);
				AuditConfigChanged("config/izly was changed", token);
			}

			if (list.Count > 0)
			{
				foreach (var deferred in list)
				{
					if (Sioux.IsDebug)
					{
						Sioux.Debug("Executing deferred action '" + deferred.Action + "' due to change in '" + deferred.Section + "' configuration section");
					}

					try
					{
						deferred.Delegate();

						if (Sioux.IsInfo)
						{
							Sioux.Info("Successfully performed action '" + deferred.Action + "' due to change in '" + deferred.Section + "' configuration section");
						}
					}
					catch (Exception error) when (!error.IsFatalError())
					{
						Sioux.Error("Failed to perform deferred action '" + deferred.Action + "' after change to '" + deferred.Section + "' configuration section!", error);
						flag = true;
					}
				}
			}

			// Config.Save runs whether or not the izly section changed.
			Config.Save();

			if (flag)
			{
				Sioux.Warning(WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false).GetMessage("whiteboard/config/mustreboot"));
			}

			return flag;
		}


	}
}
