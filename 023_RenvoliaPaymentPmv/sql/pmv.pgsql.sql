-- Quota (e-purse) database for PostgreSQL: the tables and columns that SqlPmvManager reads and
-- writes, in the order its queries list them (version 5.1: pmv and preauthorizations).

CREATE TABLE IF NOT EXISTS pmv (
	pmvID serial PRIMARY KEY,
	pmvTYPE integer NOT NULL,
	pmvCODE integer NOT NULL,
	pmvMODE varchar(3) NOT NULL,
	pmvNAME varchar(255),
	pmvDOMAIN varchar(255) NOT NULL,
	pmvUSER varchar(255) NOT NULL,
	pmvLOCKED integer NOT NULL DEFAULT 0,
	pmvMASTER integer,
	pmvVALUE double precision NOT NULL DEFAULT 0,
	pmvPREVIOUSVALUE double precision NOT NULL DEFAULT 0,
	pmvTOTALUSED double precision NOT NULL DEFAULT 0,
	pmvQUOTA double precision,
	pmvMARGE double precision,
	pmvLASTOPERATION timestamp,
	pmvLASTTRANSACTION bigint,
	pmvLASTRESET timestamp,
	pmvNEXTRESET timestamp,
	pmvEXPIRATIONDATE timestamp,
	pmvGROUP integer NOT NULL DEFAULT 0,
	pmvFULLNAME varchar(255)
);

CREATE TABLE IF NOT EXISTS preauthorizations (
	preauthID serial PRIMARY KEY,
	preauthKEY varchar(255) NOT NULL,
	preauthDATE timestamp NOT NULL,
	preauthUSER varchar(255),
	preauthPMVID integer NOT NULL,
	preauthAMOUNT double precision NOT NULL
);
