/*
 * Reads a print-job accounting log entry field by field through dynamic member access, copying
 * top-level values, the nested BasicInfo and FinishingOption groups, and each record in
 * PrintCountList into typed locals. Each member is resolved at runtime, so the entry's shape is
 * only checked as each line runs.
 */
using System;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using System.Web.UI;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.WES.OpenPlatform
{
	public static partial class OpenPlatformAccountingLogParser
	{

        /// <summary>
        /// Because logEntry is dynamic, a missing member or a value that cannot convert to the
        /// local's declared type throws RuntimeBinderException at that line.
        /// </summary>
        private static void ReminderDataFromLog(dynamic logEntry)
        {
            int Id = logEntry.Id;                                  //编号
            // Two submission times are read: this one from the entry's RegisteredTime, and another
            // from BasicInfo.SubmissionTime below.
            DateTime SubmissionTime = logEntry.RegisteredTime;     //提交时间
            int         WorkflowId      = logEntry.WorkflowId;     //工作流编号
            string      WorkflowName    = logEntry.WorkflowName;   //工作流名称
            string      UserId          = logEntry.BasicInfo.UserName; //用户ID
            string      Domain          = logEntry.BasicInfo.Domain;
            DateTime submissionTime = logEntry.BasicInfo.SubmissionTime; //提交时间
            DateTime startTime      = logEntry.BasicInfo.StartTime;     //开始时间
            DateTime FinishTime     = logEntry.BasicInfo.FinishTime;    //完成时间
            string   Status         = logEntry.BasicInfo.Status;       //状态
            int      StatusCode     = logEntry.BasicInfo.StatusCode;   //状态码

            // Size, colour mode, paper and layout are objects read through their Item member,
            // while OriginalMode is read directly as a string.
            string OriginalSize = logEntry.OriginalSize.Item;   //原始尺寸      (字符串，如”A4”)
            int    OriginalPages = logEntry.OriginalPages; //原始页数

            //彩色模式     (彩色或黑白)
            string ColorMode = logEntry.ColorMode.Item;
            //原始彩色模式 (彩色或黑白)
            string OriginalMode = logEntry.OriginalMode;

            
            string PaperType = logEntry.PaperType.Item; //介质类型     (字符串，如”普通纸”)
            string PaperSize = logEntry.PaperSize.Item; //介质尺寸     (字符串，如”A4”)
            int    Sets      = logEntry.Sets;      //份数         (打印份数)

            //输出方向      (纵向或横向)
            string OutputLayout = logEntry.OutputLayout.Item;

            // Annotaton carries two flags, page numbering and time stamp.
            bool Annotaton = logEntry.Annotaton.PageNumber;
            bool Annotaton1 = logEntry.Annotaton.TimeStamp;

            string CatchTray = logEntry.CatchTray;
            string SortMode = logEntry.FinishingOption.SortMode; //分拣方式
            string Staple = logEntry.FinishingOption.Staple; //装订类型
            string HolePunch = logEntry.FinishingOption.HolePunch; //打孔类型
            int PrintedPages = logEntry.PrintedPages; //已打印的页面数
            int TotalPapers = logEntry.TotalPapers;
            string JobType = logEntry.JobType; //作业类型
            string DocumentName = logEntry.DocumentName; //文档名称
            bool TonerSave = logEntry.TonerSave; //碳粉节约  (布尔值，当为true时，为节约)

            var PrintCountList = logEntry.PrintCountList.PrintCount;
            // PrintCount must be enumerable at runtime; each element is bound dynamically and its
            // PrintInfo holds per-record paper and colour details.
            foreach (var db in PrintCountList) {
                int Pages = db.Pages; //原始页数
                string PaperSizePrint = db.PrintInfo.PaperSize; //介质尺寸
                string PaperTypePrint = db.PrintInfo.PaperType; //介质类型
                string PaperSourcePrint = db.PrintInfo.PaperSource; //纸张来源
                string ColorModePrint = db.PrintInfo.ColorMode; //彩色或黑白
                string dublexPrint = db.PrintInfo.Duplex; //双/单面
            }

            // This is read only after every PrintCount record has been read.
            string IPAddress = logEntry.IPAddress; //发送作业的计算机IP

        }
    }
}
