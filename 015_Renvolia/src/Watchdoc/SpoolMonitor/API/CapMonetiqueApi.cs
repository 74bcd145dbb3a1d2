using System;
using System.Globalization;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia;
using Renvolia.Serialization;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Web;
using Renvolia.Web.Soap;
using Sioux = Renvolia.Diagnostics.SiouxSink;

namespace Renvolia.Watchdoc.SpoolMonitor.API
{

	public class CapMonetiqueApi
	{
		public const string EXPECTED_DATE_FORMAT = "dd/MM/yyyy HH:mm:ss";

		private static readonly Sioux Sioux = new Sioux("CapMonApi", "CapMonetiqueApi");

		private string Endpoint { get; set; }

		public CapMonetiqueApi(string endpoint)
		{
			Endpoint = endpoint;
		}

		private SoapClient CreateSoapClient(string operationName)
		{
			var epUrl = UrlUtility.GenerateUrl(Endpoint, new { op = operationName });
			return new SoapClient(epUrl);
		}

		public Task<CapMonetique.SupportRes> GetUserBalance(int numeroCrous, int numeroEmetteur, int deviceId, int cardReadCode, string customerId, string sam, CancellationToken ct)
		{
			var model = new CapMonetique.SupportReq()
			{
				iNumeroCrous = numeroCrous,
				iNumeroEmetteur = numeroEmetteur,
				iNumeroPeriph = deviceId,
				iSupport = cardReadCode,
				identifiantClient = customerId,
				sNumeroSamDemandeur = sam,
				signature = ComputeMessageSignature()
			};

			return GetUserBalance(model, ct);
		}

		public async Task<CapMonetique.SupportRes> GetUserBalance(CapMonetique.SupportReq model, CancellationToken ct, bool throwIfError = false)
		{
			var msg = ComputeGetBalanceSoapMessage(model);
			var res = await this.PerformRequest("GetSupport", msg, throwIfError, ct);
			return ParseUserBalanceResponse(res.ResultMessage);
		}

		private string ComputeMessageSignature()
		{
			return string.Empty;
		}

		private SoapMessageBuilder ComputeGetBalanceSoapMessage(CapMonetique.SupportReq model)
		{
			var envelope = SoapMessageBuilder.Create(string.Format(@"
				<GetSupport xmlns=""http://tempuri.org/"">
					<identifiantClient>{0}</identifiantClient>
					<s>
						<iNumeroEmetteur>{1}</iNumeroEmetteur>
					    <iNumeroPeriph>{2}</iNumeroPeriph>
					    <iSupport>{3}</iSupport>
					    <sNumeroSamDemandeur>{4}</sNumeroSamDemandeur>
					    <iNumeroCrous>{5}</iNumeroCrous>
					</s>
					<signature>{6}</signature>
				</GetSupport>
			",
			SecurityElement.Escape(model.identifiantClient),
			model.iNumeroEmetteur,
			model.iNumeroPeriph,
			model.iSupport,
			SecurityElement.Escape(model.sNumeroSamDemandeur),
			model.iNumeroCrous,
			SecurityElement.Escape(model.signature)), "", "http://tempuri.org/GetSupport");
			return envelope;
		}

		private CapMonetique.SupportRes ParseUserBalanceResponse(SoapMessage message)
		{
			var nss = new XmlNamespaceManager(new NameTable());
			nss.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
			nss.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
			nss.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");
			nss.AddNamespace("ws", "http://www.example.org/wsPERIPHSchema");
			nss.AddNamespace("tempuri", "http://tempuri.org/");
			

#pragma warning disable //Silence implicit obsolete warning in C# 8
			var bodyEl = message.BodyNode.SelectSingleNode("/soap:Envelope/soap:Body/tempuri:GetSupportResponse/tempuri:GetSupportResult", nss);
#pragma warning restore
			if (bodyEl == null)
			{
				throw new InvalidOperationException();
			}
#if DEBUG
			Sioux.DebugInvariantFormat(bodyEl.OuterXml);
#endif
			return new CapMonetique.SupportRes
			{
				iSolde = StringConverters.ToInt32(bodyEl.SelectSingleNode("ws:iSolde", nss)?.InnerText).GetValueOrDefault(),
				sNom = bodyEl.SelectSingleNode("ws:sNom", nss)?.InnerText,
				sDateFinValidite = bodyEl.SelectSingleNode("ws:sDateFinValidite", nss)?.InnerText,
				sDateOpposition = bodyEl.SelectSingleNode("ws:sDateOpposition", nss)?.InnerText,
				iCodeSociete = StringConverters.ToInt32(bodyEl.SelectSingleNode("ws:iCodeSociete", nss)?.InnerText).GetValueOrDefault(),
				iNumTarif = StringConverters.ToInt32(bodyEl.SelectSingleNode("ws:iNumTarif", nss)?.InnerText).GetValueOrDefault(),
				statutCompte = StringConverters.ToInt32(bodyEl.SelectSingleNode("ws:statutCompte", nss)?.InnerText).GetValueOrDefault(),
				statutBlocage = StringConverters.ToInt32(bodyEl.SelectSingleNode("ws:statutBlocage", nss)?.InnerText).GetValueOrDefault(),
				iNumeroErreur = StringConverters.ToInt32(bodyEl.SelectSingleNode("ws:iNumeroErreur", nss)?.InnerText).GetValueOrDefault(),
				sLibelleErreur = bodyEl.SelectSingleNode("ws:sLibelleErreur", nss)?.InnerText
			};
		}

		public Task<CapMonetique.PutDebitRes> DebitAccount(int samDevice, int cardReadCode, string sam, int numeroCrous, int ligneNumeroPeriph, int ammount, int invoiceId, string customerId, CancellationToken ct)
		{
			var dateDebit = DateTime.Now.ToString(EXPECTED_DATE_FORMAT, CultureInfo.InvariantCulture);
			var model = new CapMonetique.PutDebitReq()
			{
				iLigneNumeroPeriph = ligneNumeroPeriph,
				iMontantADebiter = ammount,
				iNumeroCrous = numeroCrous,
				iNumeroPeriph = samDevice,
				iNumeroTicketCaisse = invoiceId,
				iSupport = cardReadCode,
				identifiantClient = customerId,
				sDateDebit = dateDebit,
				sNumeroSamDemandeur = sam,
				signature = ComputeMessageSignature()
			};

			return DebitAccount(model, ct);
		}

		public async Task<CapMonetique.PutDebitRes> DebitAccount(CapMonetique.PutDebitReq model, CancellationToken ct, bool throwIfError = false)
		{
			if (model.iMontantADebiter > 4000)
			{
				throw new InvalidOperationException($"The parameter: '{nameof(model.iMontantADebiter)}' cannot be > {4000} !");
			}
			if (string.IsNullOrEmpty(model.sDateDebit))
			{
				model.sDateDebit = DateTime.Now.ToString(EXPECTED_DATE_FORMAT, CultureInfo.InvariantCulture);
			}
			var msg = ComputePutDebitSoapMessage(model);
			var res = await this.PerformRequest("PutDebit", msg, throwIfError, ct);
			return ParseDebitAccountResponse(res.ResultMessage);
		}

		private SoapMessageBuilder ComputePutDebitSoapMessage(CapMonetique.PutDebitReq model)
		{
			var envelope = SoapMessageBuilder.Create(string.Format(@"
				<PutDebit xmlns=""http://tempuri.org/"">
					  <identifiantClient>{0}</identifiantClient>
					  <d>
						<iNumeroPeriph>{1}</iNumeroPeriph>
						<iSupport>{2}</iSupport>
						<sNumeroSamDemandeur>{3}</sNumeroSamDemandeur>
						<iNumeroCrous>{4}</iNumeroCrous>
						<iLigneNumeroPeriph>{5}</iLigneNumeroPeriph>
						<iMontantADebiter>{6}</iMontantADebiter>
						<sDateDebit>{7}</sDateDebit>
						<iNumeroTicketCaisse>{8}</iNumeroTicketCaisse>
					  </d>
					  <signature>{9}</signature>
					</PutDebit>",
			SecurityElement.Escape(model.identifiantClient),
			model.iNumeroPeriph,
			model.iSupport,
			SecurityElement.Escape(model.sNumeroSamDemandeur),
			model.iNumeroCrous,
			model.iLigneNumeroPeriph,
			model.iMontantADebiter,
			SecurityElement.Escape(model.sDateDebit),
			model.iNumeroTicketCaisse,
			SecurityElement.Escape(model.signature)), "", "http://tempuri.org/PutDebit");
			return envelope;
		}

		private CapMonetique.PutDebitRes ParseDebitAccountResponse(SoapMessage message)
		{
			var nss = new XmlNamespaceManager(new NameTable());
			nss.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
			nss.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
			nss.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");
			nss.AddNamespace("ws", "http://www.example.org/wsPERIPHSchema");
			nss.AddNamespace("tempuri", "http://tempuri.org/");

#pragma warning disable //Silence implicit obsolete warning in C# 8
			var bodyEl = message.BodyNode.SelectSingleNode("/soap:Envelope/soap:Body/tempuri:PutDebitResponse/tempuri:PutDebitResult", nss);
#pragma warning restore
			if (bodyEl == null)
			{
				throw new InvalidOperationException();
			}
#if DEBUG
			Sioux.DebugInvariantFormat(bodyEl.OuterXml);
#endif
			return new CapMonetique.PutDebitRes
			{
				iSoldeApresDebit = StringConverters.ToInt32(bodyEl.SelectSingleNode("ws:iSoldeApresDebit", nss)?.InnerText).GetValueOrDefault(),
				iNumeroErreur = StringConverters.ToInt32(bodyEl.SelectSingleNode("ws:iNumeroErreur", nss)?.InnerText).GetValueOrDefault(),
				sLibelleErreur = bodyEl.SelectSingleNode("ws:sLibelleErreur", nss)?.InnerText
			};
		}

		private async Task<SoapRequest> PerformRequest(string operation, SoapMessageBuilder soapMessage, bool throwIfError, CancellationToken ct)
		{
			var sc = CreateSoapClient(operation);
			if (Sioux.IsVerbose) Sioux.Verbose("Sending SOAP Command '" + operation + "' to endpoint " + sc.Uri.Host);
			long t = HiPerfTimer.Ticks;
			var rq = await sc.SendAsync(soapMessage, cancellationToken: ct);
			t = HiPerfTimer.Ticks - t;
			if (Sioux.IsDebug) Sioux.Debug($"Request '{operation}' on {rq.Uri} executed in {HiPerfTimer.GetDuration(t)}: {rq.Status}");

			if (rq.HasFailed || rq.HasFaulted)
			{
				var message = rq.Error;
				if (Sioux.IsInfo) Sioux.Info("OnFault(" + operation + ") called: " + message?.Message);
			}
			if (throwIfError)
			{
				rq.ThrowIfFailed();
			}
			return rq;
		}


	}

}
