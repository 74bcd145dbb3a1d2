/*
 * Connects the quota code to a CapMonetique SOAP client for Izly payments. Init reads the "izly"
 * configuration node, checks the CROUS number, SAM number and server URL, and builds the client
 * that the balance and debit calls share, so Init must run before GetUserBalance or
 * DebitUserAccount. TryParseCardCode splits a 32-character card reader string into a card code and
 * two hex-decoded numbers. DebitUserAccount splits a payment into requests of at most 4000 and
 * returns one transaction record per request sent.
 */
using Renvolia;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.API;
using Renvolia.Watchdoc.SpoolMonitor.API.CapMonetique;

namespace Renvolia.Watchdoc.Quotas
{
	public class Izly
	{
		/// <summary>
		/// Static sink shared by all instances; each message is guarded by IsFatal or IsDebug, so
		/// it is only built when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("CapMonApi", "CapMonetiqueApi");

		/// <summary>
		/// Largest amount sent in one DebitAccount call; DebitUserAccount cuts bigger amounts into
		/// chunks of this size.
		/// </summary>
		public const int MAX_DEBIT_AMMOUNT_PER_REQUEST = 4000;

		public const int IZLY_CARD_CODE_EXPECTED_LENGTH = 32;

		public int NumeroCrous { get; set; }

		public string NumeroSam { get; set; }

		public string ApiEndpointUrl { get; set; }

		public string LicenseKey { get; set; }

		public WatchdocContext Context { get; }

		private CapMonetiqueApi SoapMessageSender { get; set; }

		public Dictionary<string, IzlySessionInfos> IzlyManager { get; private set; } = new Dictionary<string, IzlySessionInfos>();


		public Izly(WatchdocContext context)
		{
			Contract.NotNull(context, nameof(context));

			this.Context = context;
		}

		public void Init()
		{
			var izlyconfig = Context.GetConfigNode("izly", createIfMissing: false);
			// int.MinValue is the fallback used when the key gives no value, and it counts as
			// invalid, so a configured value of exactly int.MinValue is rejected too.
			var crousnumber = izlyconfig.GetInt("crous-number", int.MinValue);
			if (crousnumber == int.MinValue)
			{
				// Only the log line depends on the level; the exception is thrown either way.
				if (Sioux.IsFatal) Sioux.Fatal("Wrong Izly configuration! crous-number cannot be null or empty and MUST be an INTEGER.");
				throw new SiouxConfigurationException("Wrong Izly configuration!");
			}

			this.NumeroCrous = crousnumber;

			this.NumeroSam = izlyconfig.GetString("sam-number", null);
			if (string.IsNullOrEmpty(NumeroSam))
			{
				if (Sioux.IsFatal) Sioux.Fatal("Wrong Izly configuration! sam-number cannot be null or empty.");
				throw new SiouxConfigurationException("Wrong Izly configuration!");
			}

			this.ApiEndpointUrl = izlyconfig.GetString("server-url", null);
			if (string.IsNullOrEmpty(ApiEndpointUrl))
			{
				if (Sioux.IsFatal) Sioux.Fatal("Wrong Izly configuration! server-url cannot be null or empty.");
				throw new SiouxConfigurationException("Wrong Izly configuration!");
			}

			// Created only after all three settings pass their checks, so a failed Init never
			// builds a client.
			SoapMessageSender = new CapMonetiqueApi(this.ApiEndpointUrl);
		}

		public bool TryParseCardCode(string cardReaderInput, out (string cardCode, int emetteur, int support) res)
		{
			Contract.NotNull(cardReaderInput, nameof(cardReaderInput));
			res = default;

			// Any other length returns false with res left at default.
			if (cardReaderInput.Length != IZLY_CARD_CODE_EXPECTED_LENGTH) return false;

			// Card code joins chars 0–5, 10–11 and 22–31 (6 + 2 + 10 = 18 chars), leaving out the
			// two numeric fields cut below.
			var cardCode = cardReaderInput.Substring(0, 6) + cardReaderInput.Substring(10, 2) + cardReaderInput.Substring(22);
			// Emetteur is chars 6–9 (4 hex digits) and support is chars 12–21 (10 hex digits);
			// both are decoded by KTL.HexDecode and cast to int.
			var emetteurStr = cardReaderInput.Substring(6, 4);
			var supportStr = cardReaderInput.Substring(12, 10);

			var emetteurParsed = KTL.HexDecode(emetteurStr);
			var supportParsed = KTL.HexDecode(supportStr);

			res = (cardCode, (int)emetteurParsed, (int)supportParsed);
			return true;
		}

		public Task<SupportRes> GetUserBalance(int numeroEmetteur, int samDevice, int support, CancellationToken ct)
		{
			string xmlIn = null;
			return SoapMessageSender.GetUserBalance(NumeroCrous, numeroEmetteur, samDevice, support, xmlIn, NumeroSam, ct);
		}

		public async Task<List<IzlyTransaction>> DebitUserAccount(int samDevice, int support, int amount, int invoiceNumber, CancellationToken ct)
		{
			List<IzlyTransaction> transactions = new List<IzlyTransaction>();
			// Both values are sent unchanged with every request.
			int ligneNumeroPeriph = 0;
			string identifiantClient = string.Empty;

			int remainingToDebit = amount;
			var trId = Guid.NewGuid();

			// Example: amount 9500 sends 4000, then 4000, and leaves 1500 for the final request;
			// an amount of exactly 4000 skips the loop, because the test is strictly greater.
			while (remainingToDebit > Izly.MAX_DEBIT_AMMOUNT_PER_REQUEST)
			{
				if (Sioux.IsDebug) Sioux.Debug($"Tr:[{trId}] Sending Izly debit request of '{amount}'");
				var res = await this.SoapMessageSender.DebitAccount(samDevice, support, this.NumeroSam, this.NumeroCrous, ligneNumeroPeriph, Izly.MAX_DEBIT_AMMOUNT_PER_REQUEST, invoiceNumber, identifiantClient, ct);
				if (string.IsNullOrEmpty(res.sLibelleErreur))
				{
					if (Sioux.IsDebug) Sioux.Debug($"Tr:[{trId}] Successfully debited Izly account. New balance is: '{res.iSoldeApresDebit}'");
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Debug($"Tr:[{trId}] Failed to debit Izly account. Error is: '[{res.iNumeroErreur}]:{res.sLibelleErreur}'");
				}

				var transaction = new IzlyTransaction() { TransactionId = trId, InvoiceNumber = invoiceNumber, AmountDebited = Izly.MAX_DEBIT_AMMOUNT_PER_REQUEST, Result = res };
				transactions.Add(transaction);
				// Stops at the first error: the list ends with the failed record, later chunks are
				// never sent, and earlier chunks keep their successful results.
				if (!string.IsNullOrEmpty(transaction.Result.sLibelleErreur)) return transactions;
				remainingToDebit = remainingToDebit - Izly.MAX_DEBIT_AMMOUNT_PER_REQUEST;
				// Each later chunk gets the next invoice number and a fresh transaction id.
				invoiceNumber++;
				trId = Guid.NewGuid();
			}

			if (Sioux.IsDebug) Sioux.Debug($"Tr:[{trId}] Sending Izly debit request of '{remainingToDebit}'");
			{
				var res = await this.SoapMessageSender.DebitAccount(samDevice, support, this.NumeroSam, this.NumeroCrous, ligneNumeroPeriph, remainingToDebit, invoiceNumber, identifiantClient, ct);

				if (string.IsNullOrEmpty(res.sLibelleErreur))
				{
					if (Sioux.IsDebug) Sioux.Debug($"Tr:[{trId}] Successfully debited Izly account. New balance is: '{res.iSoldeApresDebit}'");
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Debug($"Tr:[{trId}] Failed to debit Izly account. Error is: '[{res.iNumeroErreur}]:{res.sLibelleErreur}'");
				}

				// Added whether it succeeded or failed, so callers must inspect each Result rather
				// than the list length.
				var transaction = new IzlyTransaction() { TransactionId = trId, InvoiceNumber = invoiceNumber, AmountDebited = remainingToDebit, Result = res };
				transactions.Add(transaction);
			}

			return transactions;
		}
	}
}
