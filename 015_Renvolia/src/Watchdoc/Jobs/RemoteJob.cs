using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Authentication;
using Renvolia.Watchdoc.Events;
using Renvolia.Watchdoc.HAL;
using Renvolia.IO;
using Renvolia.Serialization;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.Queues;

namespace Renvolia.Watchdoc.Jobs
{

	[DebuggerDisplay("JobId={m_entry.JobId}, Queue={m_queue.Id}, Title={m_title}, Type={m_type}, User={m_token.Account}, Code={m_entry.Code}")]
	public sealed class RemoteJob : IJob, IDisposable
	{

		public RemoteJob(RemoteQueue queue, IHALDevice device, HALLogEntry entry, Token token)
		{
			// Only the entry is required. Queue, device and token may be null, and several members
			// fall back to entry data when they are.
			Contract.NotNull(entry, nameof(entry));

			m_queue = queue;
			m_device = device;
			m_token = token;
			// Captured once here. Only the OriginalQueueId setter changes it afterwards, and it is
			// null when there is no queue.
			m_originalQueueId = queue != null ? queue.Id : null;

			// Uses the same path as the Entry setter, so construction and later updates derive
			// fields the same way.
			SetEntry(entry);
		}

		/// <summary>
		/// Drops the queue, device and entry but keeps the token. Afterwards any member that reads
		/// the entry throws NullReferenceException.
		/// </summary>
		public void Dispose()
		{
			m_queue = null;
			m_device = null;
			m_entry = null;
		}

		/// <summary>Returns the <see cref="HALLogEntry"/> that represents this job.</summary>
		public HALLogEntry Entry
		{
			get { return m_entry; }
			// Assignment goes through SetEntry, so a null entry is rejected and the title, type,
			// ids and page format are refreshed.
			set { SetEntry(value); }
		}

		public void SetEntry(HALLogEntry entry)
		{
			Contract.NotNull(entry, nameof(entry));

			m_entry = entry;

			// The page format is recomputed from Media on every SetEntry, so page size, surface
			// and large-format checks always follow the current entry.
			m_jpf = PageFormat.FromName(entry.Media);

			// Title and type both come from a single filter pass over the raw entry title, and the
			// type keyword depends on what that pass detected.
			this.m_title = JobTitleFilter.Filter(entry.Title, null, out var type);
			this.m_type = JobTitleFilter.JobTypeToKeyword(type);

			this.JobId = entry.JobId;
			// Entries with no SpoolerSource use the old naming and are taken to come from the
			// Windows spooler. Only their numeric SpoolerId exists, and a null one becomes "0".
			if (String.IsNullOrEmpty(entry.SpoolerSource))
			{ // ancien nommage
				this.SpoolerSource = "WINSPL";
				SpoolerId = (entry.SpoolerId ?? 0).ToString();
			}
			else
			{ // nouveau nommage
				this.SpoolerSource = entry.SpoolerSource;
				// New-style entries prefer the spooler's own RemoteJobId string and fall back to
				// the numeric id, again giving "0" when both are null.
				SpoolerId = entry.RemoteJobId ?? (entry.SpoolerId ?? 0).ToString();
			}
		}

		/// <summary>JobId affecté par le spooler distant</summary>
		public string JobId { get; private set; }

		public string SpoolerSource { get; private set; }

		public string SpoolerId { get; private set; }

		/// <summary>Etat du travail (voir <see cref="JobState"/>)</summary>
		public JobState State
		{
			// il faudrait récupérer l'information de IsHold du log, mais ça n'est pas trivial au niveau de l'inter
			get { return m_entry.Status != DocumentStatusCode.Printing ? JobState.Stopped : JobState.Printing; }
		}

		/// <summary>Clé du travail d'impression</summary>
		public string Key
		{
			// RemoteJob does not override GetHashCode, so an entry without a Key gets an
			// identity-based hex key. Two RemoteJob objects over the same entry therefore get
			// different keys.
			get { return String.IsNullOrEmpty(m_entry.Key) ? GetHashCode().ToString("X") : m_entry.Key; }
		}

		/// <summary>Titre</summary>
		public string Title => m_title;

		public string OriginalTitle => m_title;

		/// <summary>Type</summary>
		public string Type => m_type;

		/// <summary>Security informations of the user who submited this job</summary>
		/// <remarks>Never null</remarks>
		public Token Token
		{
			get { return m_token; }
			set { m_token = value; }
		}

		//HACK: temporairement public à cause de Spool
		public bool IsAnalyzed => true;

		public bool IsUnblocked => true;

		/// <summary>
		/// A job counts as virtual both while it is being virtually printed and after it has been.
		/// </summary>
		public bool IsVirtual => m_entry.Status == DocumentStatusCode.VirtualPrinted || m_entry.Status == DocumentStatusCode.VirtualPrinting;

		/// <summary>Référence sur la queue parente du travail</summary>
		/// <remarks>Never NULL</remarks>
		public IPrinterQueue Parent => m_queue;

		public IPrinter ParentPrinter => null;

		public IHALDevice ParentDevice => m_device;

		/// <summary>Identifiant de la queue en cours où se trouve le travail</summary>
		public string QueueId => m_queue.Id;

		/// <summary>Nom de la queue en cours où se trouve le travail</summary>
		public string QueueName => m_queue.Name;

		/// <summary>Pilote d'impression de la queue en cours où se trouve le travail</summary>
		public string QueueDriver => m_device != null ? m_device.Driver : (String.IsNullOrEmpty(m_entry.Driver) ? m_queue.Driver : m_entry.Driver);

		/// <summary>Marque d'impression de la queue en cours où se trouve le travail</summary>
		public string QueueBrand => m_device != null ? m_device.Brand : m_queue.Brand;

		/// <summary>Identifiant de la queue d'origine du travail</summary>
		public string OriginalQueueId
		{
			get { return m_originalQueueId; }
			set { m_originalQueueId = value; }
		}

		/// <summary>Code du job – peut être NULL</summary>
		public string Code => m_entry.Code;

		/// <summary>Login of the user who submitted this job. Can be empty</summary>
		public string User
		{
			// A token, when present, takes precedence over the user recorded in the log entry.
			// Domain and FullName follow the same rule.
			get { return m_token != null ? m_token.Name : m_entry.User; }
		}

		/// <summary>Domain of the user who submitted the job (can be empty)</summary>
		public string Domain
		{
			get { return m_token != null ? m_token.Domain : m_entry.Domain; }
		}

		/// <summary>Name of the user who submitted the job</summary>
		public string FullName => m_token != null ? m_token.FullName : m_entry.FullName;

		public IStation Station => null;

		public string StationName => m_entry.Station;

		public string StationIP => m_entry.StationIP;

		public string StationDNS => m_entry.Station;

		/// <summary>
		/// Null when there is no queue or its OS class is unknown.
		/// </summary>
		public string StationOS => m_queue?.OsClass is OsClass os && os != OsClass.Unknown ? os.ToString() : null;

		/// <summary>Identifiant système du job</summary>
		public string Path => null;

		/// <summary>
		/// Each read wraps the current entry in a new HALExternalJob, so callers get a fresh object
		/// every time.
		/// </summary>
		public IHALJob HALJob => new HALExternalJob(m_entry);

		/// <summary>Taille du fichier</summary>
		public long Size => m_entry.Size;

		/// <summary>Date d'enregistrement du travail</summary>
		public DateTime Date => m_entry.Date;

		// note: on devrait eviter de toucher aux microsecondes, meme au spooler...
		// (veillez a bien mettre ca au spooler lorsque vous les utilisez vraiment)
		public DateTime? DateCreated => m_entry.DateCreated;

		/// <summary>Date d'expiration du travail</summary>
		public DateTime Expiration => DateTime.MinValue; // we don't know the expiration date, so avoid adding some bogus date...

		/// <summary>Durée de latence du travail</summary>
		public TimeSpan Delay => TimeSpan.Zero;

		public TimeSpan GetDelay(IPrinterQueue queue = null)
		{
			return TimeSpan.Zero;
		}

		/// <summary>Priorité du travail</summary>
		public int Priority => 0;

		/// <summary>Nombre de pages du travail</summary>
		public int Sheets => m_entry.Pages;

		public int LogicalPages => m_entry.LogicalPages;

		/// <summary>Nombre de pages couleur du travail</summary>
		public int ColorPages => m_entry.ColorPages;

		/// <summary>Nombre de pages couleur du travail sur la queue indiquée</summary>
		/// <param name="queue"></param>
		/// <remarks>Même si queue est NULL, le paramètre est toujours pris en compte</remarks>
		public int GetColorPages(IPrinterQueue queue = null)
		{
			return m_entry.ColorPages;
		}

		/// <summary>Nombre de copies du travail</summary>
		public int Copies => 1;

		/// <summary>Nombre de pages par feuille (si >1, c'est une impression multi-up)</summary>
		public int NupMode => m_entry.SpoolerNup != 0 ? m_entry.SpoolerNup : 1;

		/// <summary>Surface du travail en pouces carrés</summary>
		public int Surface => (int)(m_jpf.Surface * m_entry.LogicalPages);

		public double SurfaceRatio => m_jpf.SurfaceA4;

		public bool IsLargeFormat => m_jpf.IsLarge;

		/// <summary>Densité moyenne du job noir/blanc</summary>
		public int ImageDensity => m_entry.Density;

		/// <summary>Densité moyenne du job couleur</summary>
		public int ColorDensity => m_entry.Saturation;

		/// <summary>Résolution en DPI du job (en X)</summary>
		public int XDPI => m_entry.XDPI != 0 ? m_entry.XDPI : 600;

		/// <summary>Résolution en DPI du job (en Y)</summary>
		public int YDPI => m_entry.YDPI != 0 ? m_entry.YDPI : this.XDPI;

		public bool IsLandscape => m_entry.IsLandscape;

		/// <summary>Retourne TRUE si le travail contient des pages couleurs</summary>
		public bool IsColor => m_entry.IsColor;

		/// <summary>Retourne TRUE si le travail serait imprimée en couleurs sur la queue indiquée</summary>
		/// <param name="queue"></param>
		/// <remarks>Même si queue est NULL, le paramètre est toujours pris en compte</remarks>
		public bool GetIsColor(IPrinterQueue queue = null)
		{
			return m_entry.IsColor;
		}

		/// <summary>Retourne TRUE si le travail a été imprimée en recto-verso</summary>
		public bool IsDuplex => m_entry.IsDuplex;

		/// <summary>Retourne TRUE si le travail serait imprimée recto-verso sur la queue indiquée</summary>
		/// <param name="queue"></param>
		/// <remarks>Même si queue est NULL, le paramètre est toujours pris en compte</remarks>
		public bool GetIsDuplex(IPrinterQueue queue = null)
		{
			return m_entry.IsDuplex;
		}

		/// <summary>Le travail aurait pu être recto-verso (IsDuplexCapable)</summary>
		public bool CouldBeInDuplex
		{
			get { return GetCouldBeInDuplex(null); }
		}

		/// <summary>Le travail aurait pu être recto-verso sur la queue indiquée</summary>
		/// <param name="queue"></param>
		/// <remarks>Si queue est NULL, la queue en cours du travail est utilisée</remarks>
		public bool GetCouldBeInDuplex(IPrinterQueue queue = null)
		{
			// A null argument means the job's current queue, which can itself be null.
			var q = queue ?? m_queue;

			// Duplex is only suggested when the job was printed simplex, has at least two logical
			// pages, and the queue is unknown or duplex capable. A one-page job never counts as a
			// possible duplex.
			return !m_entry.IsDuplex && m_entry.LogicalPages > 1 && (q == null || q.IsDuplexCapable);
		}

		/// <summary>Retourne TRUE si le travail a été agrafé</summary>
		public bool IsStapled => m_entry.IsStapled;

		/// <summary>Retourne TRUE si le travail a été brochuré</summary>
		public bool IsFolded => m_entry.IsFolded;

		/// <summary>Retourne TRUE si le travail a été imprimé en mode econo</summary>
		public bool IsEconoMode => m_entry.IsEconoMode;

		/// <summary>Retourne TRUE si le travail a été imprimée en mode haute_qualité</summary>
		public bool IsHighQuality => m_entry.IsHighQuality;

		/// <summary>Retourne TRUE si le travail a été prévisualisé</summary>
		public bool IsPreviewable => false;

		public bool IsResidual => false;

		/// <summary>Retourne TRUE si le travail a une page de séparation</summary>
		public bool HasSeparatorPage => m_entry.HasSeparatorPage;

		/// <summary>Format papier (A4, A3, US_Letter, ...)</summary>
		public string MediaName => m_entry.Media;

		/// <summary>Largeur de la page, en pouces</summary>
		public double PageWidth => m_jpf.Width;

		/// <summary>Hauteur de la page, en pouces</summary>
		public double PageHeight => m_jpf.Height;

		/// <summary>Prix fixé pour l'édition du travail, en monnaies courante</summary>
		public double UnblockCost { get { return m_entry.Cost; } set { m_entry.Cost = value; } }

		/// <summary>Prix réel du travail, en monnaie courante</summary>
		public double RealCost { get { return m_entry.RealCost; } set { m_entry.RealCost = value; } }

		/// <summary>Prix calculé initialement pour le travail, sans les promos</summary>
		public double InitialCost { get { return m_entry.RealCost; } set { } }

		/// <summary>Clé du preAuth enregistrée dans la caisse pour ce travail</summary>
		public string PreAuthorizationKey => this.QueueId + "_" + JobId;

		public double Cost(Token token, IPrinterQueue queue)
		{
			// A queue that is not a PrinterQueue, null included, falls back to the job's own
			// queue. That queue must then be non-null, or the pricing lookup throws.
			var pq = queue as PrinterQueue ?? m_queue;
			var scheme = pq.SelectPricingScheme(token, this);
			// When no pricing scheme matches, the job is priced at zero rather than failing.
			if (scheme == null) return 0;

			return scheme.Evaluate(this, queue, null, null, null);
		}

		public Stream GetReadStream()
		{
			return null;
		}

		/// <summary>Nom du filtre appliqué la dernière fois</summary>
		public string LastFilterId { get { return m_lastFilterId; } set { m_lastFilterId = value; } }

		public string LastEvaluatedFilterId { get { return m_lastEvaluatedFilterId; } set { m_lastEvaluatedFilterId = value; } }

		/// <summary>Type de la dernière erreur</summary>
		public FailureType LastFailureType { get { return m_lastFailure; } set { m_lastFailure = value; } }

		public bool IsNotifiedSpooled { get; set; }

		public bool IsNotifiedPrinting { get; set; }

		public bool IsNotifiedPrinted { get; set; }

		public bool IsNotifiedDeleted { get; set; }

		/// <summary>Statistical internal id</summary>
		/// <remarks>This property is here only for compatibility with SpoolJob</remarks>
		public long StatId => default;

		public long? TransactionId => default;

		private HALLogEntry m_entry;
		private RemoteQueue m_queue;
		private IHALDevice m_device;
		private Token m_token;
		private FailureType m_lastFailure;
		private string m_lastFilterId;
		private string m_lastEvaluatedFilterId;
		private PageFormat m_jpf;
		private string m_originalQueueId;
		private string m_title;
		private string m_type;
	}

	/// <summary>Result of an unblocking request</summary>
	public sealed class UnblockingResult
	{
		/// <summary>
		/// Job produced by the unblocking if the unblocking has been successful
		/// </summary>
		public Job ResultJob { get; set; }

		/// <summary>
		/// JobId, if assigned by the spooler, useful for unblocking monitoring (future evolution)
		/// </summary>
		public string SpoolerId { get; set; }

		/// <summary>
		/// Event subscription to cancel if the unblocking has been given up
		/// </summary>
		public IDisposable Subscription { get; set; }

		/// <summary>
		/// Error code if the unblocking could not complete; not a final enum to have simple client-side construction (spooler component provided externally)
		/// </summary>
		public string ErrorCode { get; set; }
	}
}
