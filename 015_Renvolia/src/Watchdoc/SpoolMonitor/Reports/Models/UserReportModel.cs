using System.Collections.Generic;
using System.Net.Mail;
using Renvolia.Watchdoc;
using Renvolia.Watchdoc.Events;
using System;

namespace Renvolia.Watchdoc.SpoolMonitor.Reports.Models
{

	/// <summary>
	/// IsHtml tells how Message is to be sent: as HTML or as plain text.
	/// </summary>
	public class ScanMailModel : ReportMailModelBase
    {
        public string Message { get; set; }
        public bool IsHtml { get; set; }	
		
	}

	/// <summary>
	/// HasCost starts as true, so cost figures are included unless a caller sets it to false.
	/// </summary>
	public class UserReportModel : ReportMailModelBase
	{
        /// <summary>Statistiques perso pour la période courante</summary>
		public PrintDuringPeriod CurrentPeriod { get; set; }

        /// <summary>Statistiques perso pour la période précédente</summary>
        public PrintDuringPeriod PreviousPeriod { get; set; }

        /// <summary>Liste des déciles d'utilisation de l'imprimante</summary>
        public List<int> Deciles { get; set; }


        /// <summary>Indique si l'on prend en charge le côté diffusion du coût</summary>
		public bool HasCost { get; set; } = true;

		public string CustomMessage { get; set; }

	}

    /// <summary>
    /// Being a struct, an unset period reads as all zeros rather than null, so a user with no
    /// printing gets zero pages and zero cost.
    /// </summary>
    public struct PrintDuringPeriod
    {
        /// <summary>Le nombre de pages imprimés</summary>
        public int Pages { get; set; }

        /// <summary>Le nombre de pages imprimés en couleurs</summary>
        public int ColorPages { get; set; }

        /// <summary>Le nombre de pages imprimés en recto-verso</summary>
        public int DuplexPages { get; set; }

        /// <summary>Le nombre de feuilles imprimés</summary>
        public int Sheets { get; set; }

        /// <summary>Le coût d'impression</summary>
        public double Cost { get; set; }

        /// <summary>
        /// Le décile d'impression de l'utilisateur qui envoie un mail (ex: décile 3 = tranche des 20% d'utilisateurs les plus (gros) imprimeurs)
        /// </summary>
        public int PrintDecile { get; set; }

        public Environment GroupUse { get; set; }
        public Environment GroupSaved { get; set; }
    }


    /// <summary>
    /// Environmental figures are whole numbers. An unset GroupUse or GroupSaved reads as all zeros
    /// rather than null.
    /// </summary>
    public struct Environment
    {
        public int Eau { get; set; }
        public int Energie { get; set; }
        public int Arbres { get; set; }
        public int Ramettes { get; set; }
        public int CO2 { get; set; }
    }

    public abstract class ResponseBase
	{
         /// <summary>
         /// Each entry is a message key plus its format arguments. Neither list is created here, so
         /// both may be null when nothing was reported.
         /// </summary>
         public List<(string Key, string[] Args)> Warnings { get; set; }

         public List<(string Key, string[] Args)> Errors { get; set; } 
      
	}

   


    public class SendMailResponse : ResponseBase
    {
        public int QueuedMailsCount { get; set; }
    }

    public class GetUsersResponse : ResponseBase
	{
        public List<UserModel> Users { get; set; }
    }

    public class UserModel
    {
        public string Domain { get; set; }
        public string User { get; set; }
        public string Mail { get; set; }

        public string FullName { get; set; }
        public string NickName { get; set; }

        public string Culture { get; set; }
    }


    public abstract class MailModelBase
	{
        public string Subject { get; set; }
		public string SubjectPrefix { get; set; }

		public string From { get; set; }
		public string SendTo { get; set; }
        public string ReplyTo { get; set; }

		public MailPriority Priority { get; set; }

        /// <summary>
        /// System.Net.Mail attachments are disposable and keep their content streams open until
        /// disposed.
        /// </summary>
        public IList<Attachment> Attachements { get; set; }

		public IList<String> FileUris { get; set; }

		   
		public string LinkText { get; set; }  

	}

	public abstract class ReportMailModelBase : MailModelBase
	{
		public string ScheduleId { get; set; }


		public DateTime StartDate { get; set; }

		public DateTime EndDate { get; set; }

		public UserModel User { get; set; }

        public bool HasCustomLogo { get; set; }

		public NotificationTheme Theme { get; set; }

		public string UrlDspWeb { get; set; }

		public string UrlWebClient { get; set; }
		
		public string AdminMail { get; set; }

		public string AdminPhone { get; set; }

		public string AdminFax { get; set; }
	}

}
