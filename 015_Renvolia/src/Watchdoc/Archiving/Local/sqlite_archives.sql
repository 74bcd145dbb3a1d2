-- Index of the local archives (LocalArchiveAgent), created in index.db of the archive folder when it lacks the table.
-- The columns follow the order of ArchiveMetas.GetInsertString.
CREATE TABLE archives (
	arID TEXT PRIMARY KEY NOT NULL,
	arPATH TEXT,
	arSERIAL INTEGER,
	arLASTSCAN DATETIME,
	arTITLE TEXT,
	arORIGTITLE TEXT,
	arTYPE TEXT,
	arCODE TEXT,
	arSTATION TEXT,
	arSTATIONIP TEXT,
	arOWNER TEXT,
	arOWNERFULLNAME TEXT,
	arMANAGER TEXT,
	arMANAGERFULLNAME TEXT,
	arPAGES INTEGER,
	arCOPIES INTEGER,
	arSIZE INTEGER,
	arCOLOR BOOLEAN,
	arMEDIA TEXT,
	arCREATED DATETIME,
	arEXPIRES DATETIME,
	arSTICKY BOOLEAN,
	arLOCKED BOOLEAN,
	arZIPPED BOOLEAN,
	arCRYPTED BOOLEAN,
	arQUEUE TEXT,
	arQUEUENAME TEXT,
	arQUEUEDRIVER TEXT
);
CREATE INDEX ix_archives_owner ON archives (arOWNER);
CREATE INDEX ix_archives_created ON archives (arCREATED);
