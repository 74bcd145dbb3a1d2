/*
 * Defines the numeric codes for operation tracking: operation type ids, processing steps, queue
 * and operation statuses, and log message types. Enums give these same numbers named members, so
 * an int read from a status or type field can be cast straight to an enum and back without
 * translation. Lookup methods turn ids into display labels, dotted status keys, raw names or a
 * highlight color, and each returns an unknown value for any id it doesn't list. Lowercase vendor
 * identifiers and a method that lists them all complete the class. No member holds mutable state,
 * so nothing depends on call order.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    /// <summary>
    /// Every value here is a compile-time const, and C# copies a const into each assembly that uses
    /// it, so changing a number only reaches other assemblies once they are rebuilt.
    /// </summary>
    public static class Const
    {
        #region Operation constants

        // operations
        public const int OP_ADD_UNIT = 1;
        /// <summary>
        /// Operation type ids run contiguously from 1 to 82 with no gaps. Only a few of them are
        /// named in OperationType or labelled by GetOperationType.
        /// </summary>
        public const int OP_ADD_MULTI = 2;
        public const int OP_EDIT_UNIT = 3;
        public const int OP_DEL_UNIT = 4;
        public const int OP_TEST_UNIT = 5;
        public const int OP_REMOVE_DELETED = 6;
        public const int OP_CHG_STAT = 7;
        public const int OP_REP_UNIT = 8;
        public const int OP_INST_DRV = 9;
        public const int OP_AUDIT = 10;
        public const int OP_AUDIT_SOLUTIONS = 11;
        public const int OP_SRV_DELETE = 12;
        public const int OP_MODIF_BASE = 13;
        public const int OP_ADD_MULTIOS = 14;
        public const int OP_DEL_MULTIOS = 15;
        public const int OP_EVENT_WEEKS = 16;
        public const int OP_MAD_PRINTERS_USERS = 17;
        public const int OP_MAD_USERS_PRINTING = 18;
        public const int OP_MAD_SERVERS_PRINTING = 19;
        public const int OP_MAD_PERFMON = 20;
        public const int OP_CONFIG_PRN = 21;
        public const int OP_PURGE = 22;
        public const int OP_PARAM_OP_SIM = 23;
        public const int OP_PARAM_GEN = 24;
        public const int OP_AJOUT_SRV = 25;
        public const int OP_MODIF_SRV = 26;
        public const int OP_AJOUT_SRV_TYPE = 27;
        public const int OP_MODIF_SRV_TYPE = 28;
        public const int OP_DEL_SRV_TYPE = 29;
        public const int OP_CONFIG_DRV = 30;
        public const int OP_DEL_SRV = 31;
        public const int OP_MOVE_UNIT = 32;
        public const int OP_MOV_DEL = 33;
        public const int OP_INJ_FROM_SRV = 34;
        public const int OP_MOV_DEL_SUIVI = 35;
        public const int OP_MAINT_ON = 36;
        public const int OP_MAINT_OFF = 37;
        public const int OP_MOV_CHG_RET = 38;
        public const int OP_MODIF_FROM_SRV = 39;
        public const int OP_EXEC_DISTANT = 40;
        public const int OP_RESTORE_IMP = 41;
        public const int OP_MAD_PRINTERS = 42;
        public const int OP_DEM_INST_DRV = 43;
        public const int OP_MAD_USERS_PRINT_PDF = 44;
        public const int OP_MAD_PRINT_PDF_USERS = 45;
        public const int OP_PURGE_PUBLISH = 46;
        public const int OP_GET_WD_INFOS = 47;
        public const int OP_PURGE_DEL_PRINTERS = 48;
        public const int OP_CANCEL_SCHEDULED_DRIVER_INSTALLATION = 49;
        public const int OP_GET_DRIVERS_OF_SERVER = 50;
        public const int OP_CREATES_SERVER_BACKUP = 51;
        public const int OP_RESTORE_SERVER_FROM_BACKUP = 52;
        public const int OP_SET_NAMES_UNUSED = 53;
        public const int OP_REMOVE_PRINTER_ON_SRV = 54;
        public const int OP_EXTRACTION_SERVERS = 55;
        public const int OP_EXTRACTION_PRINTERS = 56;
        public const int OP_EXTRACTION_PRINTERSPRINTUSERS = 57;
        public const int OP_EXTRACTION_USERS = 58;
        public const int OP_MOV_MASS = 59;
        public const int OP_RESTORE_SERVER_AND_REFERENTIAL = 60;
        public const int OP_SCAN_NETWORK = 61;
        public const int OP_MAINTENANCE_DRV = 62;
        public const int OP_ADD_DRV = 63;
        public const int OP_DELETE_DRV = 64;
        public const int OP_UPDATE_DRV = 65;
        public const int OP_CHECKSYNCHRO_DRV = 66;
        public const int OP_ADD_PRINTER_MODEL = 67;
        public const int OP_DELETE_PRINTER_MODEL = 68;
        public const int OP_MODIFY_PRINTER_MODEL = 69;
        public const int OP_SYNCH_DRV = 70;
        public const int OP_OVERRIDE_CONFIG = 71;
        public const int OP_GET_PRINTER_VM = 72;
        public const int OP_GET_DAT = 73;
        public const int OP_GET_SAVE_AS_TEMPLATE_VM = 74;
        public const int OP_UPDATE_CAT_DRV = 75;
        public const int OP_CONFIG_SYNCH_NOTIFICATION = 76;
        public const int OP_DOMAIN_MAP_CHANGED_NOTIFICATION = 77;
        public const int OP_EXEC_MAINTENANCE = 78;
        public const int OP_WATCHDOC_UPDATE = 79;
        public const int OP_EDIT_LIGHT_UNIT = 80;
        public const int OP_PROPAGATE_UPDATE = 81;
        public const int OP_APPLY_UPDATE = 82;

        // steps
        public const int STEP_PRE_PROC = 1;
        /// <summary>
        /// Steps 1 to 4 go from pre-processing to end; no enum wraps them, so int StepId fields
        /// elsewhere in this namespace get no type check.
        /// </summary>
        public const int STEP_PROC = 2;
        public const int STEP_POST_PROC = 3;
        public const int STEP_END = 4;

        // status
        public const int STATUS_P_BEING_CREATED = 1;
        /// <summary>
        /// Queue statuses (P, 1 to 12), waiting states (D, 13 to 16) and operation statuses (OP, 17
        /// to 21) share one number line without overlap, so a status id alone tells its family: for
        /// example, 19 can only be operation success.
        /// </summary>
        public const int STATUS_P_OK = 2;
        public const int STATUS_P_CREATION_FAILURE = 3;
        public const int STATUS_P_BEING_MODIFIED = 4;
        public const int STATUS_P_MODIFICATION_FAILURE = 5;
        public const int STATUS_P_BEING_DELETED = 6;
        public const int STATUS_P_DELETED = 7;
        public const int STATUS_P_DELETED_FAILURE = 8;
        public const int STATUS_P_BEING_MOVED = 9;
        public const int STATUS_P_MOVED = 10;
        public const int STATUS_P_MOVE_FAILURE = 11;
        public const int STATUS_P_BEING_RESTORED = 12;
        public const int STATUS_D_WAITING_RESTORATION = 13;
        public const int STATUS_D_WAITING_TEMPLATE = 14;
        public const int STATUS_D_WAITING_MOVE = 15;
        public const int STATUS_D_NO_WAITING = 16;

        // status
        public const int STATUS_LAST_P_STATUS_ID = STATUS_P_BEING_RESTORED;
        /// <summary>
        /// These mark range ends: queue statuses stop at 12 and operation statuses start at 17,
        /// which leaves 13 to 16 in neither range. Naming STATUS_OP_WAITING before its declaration
        /// compiles because const fields may refer to each other in any textual order, as long as
        /// there is no cycle.
        /// </summary>
        public const int STATUS_FIRST_OP_STATUS_ID = STATUS_OP_WAITING;
        public const int STATUS_OP_WAITING = 17;
        public const int STATUS_OP_RUNNING = 18;
        public const int STATUS_OP_SUCCESS = 19;
        public const int STATUS_OP_FAILURE = 20;
        public const int STATUS_OP_CANCELED = 21;

        // type de message
        public const int MESSAGE_TYPE_SUCCES = 1;
        /// <summary>
        /// Message types 1 to 6 are turned into text by GetMessageType and into a highlight by
        /// GetMessageOperationColors.
        /// </summary>
        public const int MESSAGE_TYPE_FAILURE = 2;
        public const int MESSAGE_TYPE_WARNING = 3;
        public const int MESSAGE_TYPE_INFO = 4;
        public const int MESSAGE_TYPE_ERROR = 5;
        public const int MESSAGE_TYPE_DEBUG = 6;


        #endregion

        #region Enumeration

        /// <summary>
        /// Each member reuses an operation status id, so casting a StatusId of 17 gives Waiting and
        /// casting back gives 17. None is 0, the value an unset enum field holds, and matches no
        /// status.
        /// </summary>
        public enum OperationStatus
        {
            None = 0,
            Waiting = STATUS_OP_WAITING,
            Running = STATUS_OP_RUNNING,
            Succes = STATUS_OP_SUCCESS,
            Failure = STATUS_OP_FAILURE,
            Canceled = STATUS_OP_CANCELED
        }

        /// <summary>
        /// Only queue statuses 1 to 12 have members. Casting a waiting state from 13 to 16, or an
        /// operation status, gives an unnamed value that ToString prints as a number.
        /// </summary>
        public enum QueueStatus
        {
            None = 0,
            BeingCreated = STATUS_P_BEING_CREATED,
            Ok = STATUS_P_OK,
            CreationFailure = STATUS_P_CREATION_FAILURE,
            BeingModified = STATUS_P_BEING_MODIFIED,
            ModificationFailure = STATUS_P_MODIFICATION_FAILURE,
            BeingDeleted = STATUS_P_BEING_DELETED,
            Deleted = STATUS_P_DELETED,
            DeletedFailure = STATUS_P_DELETED_FAILURE,
            BeingMoved = STATUS_P_BEING_MOVED,
            Moved = STATUS_P_MOVED,
            MoveFailure = STATUS_P_MOVE_FAILURE,
            BeingRestored = STATUS_P_BEING_RESTORED
        }

        /// <summary>
        /// OP_ADD_UNIT and the driver store's operation ids have a member. Any other operation id
        /// cast to this enum gives an unnamed value.
        /// </summary>
        public enum OperationType
        {
            /// <summary>
            /// As 0, None is what an OperationType field holds when nothing assigns it, for example
            /// in a new OperationFilters.
            /// </summary>
            None = 0,
            CreateQueue = OP_ADD_UNIT,
            AddDriver = OP_ADD_DRV,
            DeleteDriver = OP_DELETE_DRV,
            AddPrinterModel = OP_ADD_PRINTER_MODEL,
            DeletePrinterModel = OP_DELETE_PRINTER_MODEL,
            UpdatePrinterModel = OP_MODIFY_PRINTER_MODEL,
            DriverStoreMaintenance = OP_MAINTENANCE_DRV,
            SynchronizeDriverStore = OP_SYNCH_DRV
        }

        #endregion

        #region Other Methodes

        /// <summary>
        /// Labels only four ids: 1, 2, 3 and 32. For example, 32 gives "Transfert queue". Every
        /// other id returns "Unknown", including ids that OperationType does name, such as 63.
        /// </summary>
        public static string GetOperationType(int operationTypeId)
        {
            switch (operationTypeId)
            {
                case OP_ADD_UNIT:
                    return "Create queue";
                case OP_ADD_MULTI:
                    return "Create multiple queues";
                case OP_EDIT_UNIT:
                    return "Update queue";
                case OP_MOVE_UNIT:
                    return "Transfert queue";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Maps operation statuses 17 to 21 to dotted keys under one shared prefix; queue statuses
        /// 1 to 16 and anything else get the UNKNOWN key. Each name from GetOperationStatusRaw is
        /// the last segment of the matching key here, so a new status must be added to both methods
        /// to keep them in step.
        /// </summary>
        public static string GetOperationStatus(int statusId)
        {
            switch(statusId)
            {
                case STATUS_OP_WAITING:
                    return "PNP.OPERATION.STATUS.WAITING";
                case STATUS_OP_RUNNING:
                    return "PNP.OPERATION.STATUS.RUNNING";
                case STATUS_OP_SUCCESS:
                    return "PNP.OPERATION.STATUS.SUCCESS";
                case STATUS_OP_FAILURE:
                    return "PNP.OPERATION.STATUS.FAILURE";
                case STATUS_OP_CANCELED:
                    return "PNP.OPERATION.STATUS.CANCELED";
                default:
                    return "PNP.OPERATION.STATUS.UNKNOWN";
            }
        }

        /// <summary>
        /// Same cases as GetOperationStatus without the prefix; for example, 20 gives "FAILURE" and
        /// 0 gives "UNKNOWN".
        /// </summary>
        public static string GetOperationStatusRaw(int statusId)
        {
            switch (statusId)
            {
                case STATUS_OP_WAITING:
                    return "WAITING";
                case STATUS_OP_RUNNING:
                    return "RUNNING";
                case STATUS_OP_SUCCESS:
                    return "SUCCESS";
                case STATUS_OP_FAILURE:
                    return "FAILURE";
                case STATUS_OP_CANCELED:
                    return "CANCELED";
                default:
                    return "UNKNOWN";
            }
        }

        /// <summary>
        /// Returns the upper-case name for message types 1 to 6, spelled exactly as returned, so
        /// type 1 gives "SUCCES". Zero, negative values and anything above 6 give "UNKNOWN".
        /// </summary>
        public static string GetMessageType(int messageType)
        {
            switch (messageType)
            {
                case MESSAGE_TYPE_SUCCES:
                    return "SUCCES";
                case MESSAGE_TYPE_FAILURE:
                    return "FAILURE";
                case MESSAGE_TYPE_WARNING:
                    return "WARNING";
                case MESSAGE_TYPE_INFO:
                    return "INFO";
                case MESSAGE_TYPE_ERROR:
                    return "ERROR";
                case MESSAGE_TYPE_DEBUG:
                    return "DEBUG";
                default:
                    return "UNKNOWN";
            }
        }

        /// <summary>
        /// Highlights only problem messages: failure (2), warning (3) and error (5) all give
        /// "gold". Success, info, debug and unlisted types fall to the default, an empty string.
        /// </summary>
        public static string GetMessageOperationColors(int messageType)
        {
            switch(messageType)
            {
                case MESSAGE_TYPE_FAILURE:
                    return "gold";
                case MESSAGE_TYPE_ERROR:
                    return "gold";
                case MESSAGE_TYPE_WARNING:
                    return "gold";
                default:
                    return "";
            }
        }

        #endregion
        #region Vendors

        /// <summary>
        /// Vendor identifiers are lowercase strings, and some are abbreviations shorter than the
        /// constant's name. Match a vendor by its value, not by the name of the constant.
        /// </summary>
        public const string VENDOR_AKCP = "akcp";
        public const string VENDOR_APC = "apc";
        public const string VENDOR_APPLE = "apple";
        public const string VENDOR_BROTHER = "brother";
        public const string VENDOR_CANON = "canon";
        public const string VENDOR_CISCO = "cisco";
        public const string VENDOR_DELL = "dell";
        public const string VENDOR_DLINK = "dlink";
        public const string VENDOR_EPSON = "epson";
        public const string VENDOR_IBM = "ibm";
        public const string VENDOR_KONICAMINOLTA = "km";
        public const string VENDOR_KYOCERA = "kyocera";
        public const string VENDOR_LEXMARK = "lexmark";
        public const string VENDOR_HP = "hp";
        public const string VENDOR_MICROSOFT = "microsoft";
        public const string VENDOR_OCE = "oce";
        public const string VENDOR_OKI = "oki";
        public const string VENDOR_OLIVETTI = "olivetti";
        public const string VENDOR_PRINTRONIX = "printronix";
        public const string VENDOR_RARITAN = "raritan";
        public const string VENDOR_RICOH = "ricoh";
        public const string VENDOR_SAMSUNG = "samsung";
        public const string VENDOR_SHARP = "sharp";
        public const string VENDOR_TALLY = "tally";
        public const string VENDOR_TOSHIBA = "toshiba";
        public const string VENDOR_XEROX = "xerox";
        public const string VENDOR_ZEBRA = "zebra";

        /// <summary>
        /// Builds a new list on every call, so a caller may change it without affecting later
        /// calls. The list holds each of the 27 vendor constants once, in alphabetical order by
        /// constant except that VENDOR_HP follows VENDOR_LEXMARK. A new vendor constant is returned
        /// only if it is also added to this initializer.
        /// </summary>
        public static List<string> GetAllVendors()
        {
            return new List<string> { VENDOR_AKCP, VENDOR_APC, VENDOR_APPLE, VENDOR_BROTHER, VENDOR_CANON, VENDOR_CISCO, VENDOR_DELL, VENDOR_DLINK, VENDOR_EPSON, VENDOR_IBM, VENDOR_KONICAMINOLTA, VENDOR_KYOCERA, VENDOR_LEXMARK,
                VENDOR_HP, VENDOR_MICROSOFT, VENDOR_OCE, VENDOR_OKI, VENDOR_OLIVETTI, VENDOR_PRINTRONIX, VENDOR_RARITAN, VENDOR_RICOH, VENDOR_SAMSUNG, VENDOR_SHARP, VENDOR_TALLY, VENDOR_TOSHIBA, VENDOR_XEROX,
                VENDOR_ZEBRA};
        }

        #endregion
    }
}
