-- PostgreSQL schema of the 39 tables that MILENEX.Data maps (names, columns and types from the
-- linq2db mapping attributes and property types). Applied by .ci/run to an empty database.

CREATE TABLE "Annotation"
(
	"ID"           uuid        NOT NULL,
	"RuleTitle"    varchar(400)            NULL,
	"Aspect"       varchar(400)            NULL,
	"Path"         varchar(400)            NULL,
	"ProblemName"  varchar(400)            NULL,
	"ProblemCode"  varchar(400)            NULL,
	"Comment"      text            NULL,
	"Create"       TimeStampTZ     NULL,
	"BeginChar"    Int             NULL,
	"EndChar"      Int             NULL,
	"ProblemID"    uuid            NULL,
	"RuleID"       uuid            NULL,
	"AspectID"     uuid            NULL,
	"SourceID"     uuid            NULL,
	"SourceItemID" uuid            NULL,
	"InstanceID"   uuid            NULL,
	"Typ"          text            NULL,
	"Text"         text            NULL,
	"CorrectText"  text            NULL,
	"CommentAdmin" text            NULL,
	"Status"       text            NULL,
	"DocumentID"   text            NULL,
	"EntityID"     uuid            NULL,
	"FileID"       uuid            NULL,
	"IsDeleted"    Boolean         NULL,

	CONSTRAINT "PK_Annotation" PRIMARY KEY ("ID")
);

CREATE TABLE "BlockerTask"
(
	"ID"             uuid NOT NULL,
	"BlockingItemID" uuid NOT NULL,
	"State"          text NOT NULL,
	"Error"          text     NULL,

	CONSTRAINT "PK_BlockerTask" PRIMARY KEY ("ID")
);

CREATE TABLE "CommentExpert"
(
	"ID"           uuid        NOT NULL,
	"Expert"       varchar(400)        NOT NULL,
	"Comment"      text        NOT NULL,
	"AnnotationID" uuid        NOT NULL,
	"Create"       TimeStampTZ NOT NULL,

	CONSTRAINT "PK_CommentExpert" PRIMARY KEY ("ID")
);

CREATE TABLE "Directory"
(
	"ID"   uuid NOT NULL,
	"Name" text     NULL,

	CONSTRAINT "PK_Directory" PRIMARY KEY ("ID")
);

CREATE TABLE "EntityType"
(
	"ID"   uuid NOT NULL,
	"Name" text     NULL,
	"Code" text     NULL,

	CONSTRAINT "PK_EntityType" PRIMARY KEY ("ID")
);

CREATE TABLE "File"
(
	"ID"                   uuid NOT NULL,
	"FileName"             text NOT NULL,
	"OriginalFileName"     text NOT NULL,
	"Data"                 text     NULL,
	"Status"               text     NULL,
	"DirectoryID"          uuid     NULL,
	"ScoreAccuracyByValue" Int      NULL,
	"ScoreRecallByValue"   Int      NULL,
	"ScoreAccuracyByCoord" Int      NULL,
	"ScoreRecallByCoord"   Int      NULL,

	CONSTRAINT "PK_File" PRIMARY KEY ("ID")
);

CREATE TABLE "FileStandard"
(
	"ID"         uuid    NOT NULL,
	"Value"      text        NULL,
	"Type"       text        NULL,
	"From"       Int         NULL,
	"To"         Int         NULL,
	"Extraction" Boolean     NULL,
	"FileID"     uuid        NULL,

	CONSTRAINT "PK_FileStandard" PRIMARY KEY ("ID")
);

CREATE TABLE "Instance"
(
	"ID"             uuid        NOT NULL,
	"Status"         text        NOT NULL,
	"Result"         text                          NULL,
	"ResultFileID"   uuid            NULL,
	"ResultOriginal" text                          NULL,
	"Score"          Int             NULL,
	"IsFragment"     Boolean         NULL,
	"IsSofa"         Boolean         NULL,
	"Settings"       text            NULL,
	"ProcessID"      uuid        NOT NULL,
	"Create"         TimeStampTZ NOT NULL,
	"Start"          TimeStampTZ     NULL,
	"Finish"         TimeStampTZ     NULL,
	"UserConfigID"   uuid            NULL,

	CONSTRAINT "PK_Instance" PRIMARY KEY ("ID")
);

CREATE TABLE "InstanceFile"
(
	"ID"         uuid NOT NULL,
	"InstanceID" uuid NOT NULL,
	"FileID"     uuid NOT NULL,

	CONSTRAINT "PK_InstanceFile" PRIMARY KEY ("ID")
);

CREATE TABLE "InstanceFileRating"
(
	"ID"                   uuid NOT NULL,
	"InstanceRatingID"     uuid NOT NULL,
	"FileID"               uuid NOT NULL,
	"ScoreAccuracyByValue" Int      NULL,
	"ScoreRecallByValue"   Int      NULL,
	"ScoreAccuracyByCoord" Int      NULL,
	"ScoreRecallByCoord"   Int      NULL,

	CONSTRAINT "PK_InstanceFileRating" PRIMARY KEY ("ID")
);

CREATE TABLE "InstanceRating"
(
	"ID"         uuid        NOT NULL,
	"InstanceID" uuid        NOT NULL,
	"Create"     TimeStampTZ NOT NULL,

	CONSTRAINT "PK_InstanceRating" PRIMARY KEY ("ID")
);

CREATE TABLE "InstanceResult"
(
	"ID"         uuid NOT NULL,
	"Value"      text     NULL,
	"Type"       text     NULL,
	"Score"      Int      NULL,
	"InstanceID" uuid     NULL,
	"FileID"     uuid     NULL,

	CONSTRAINT "PK_InstanceResult" PRIMARY KEY ("ID")
);

CREATE TABLE "InstanceResultArea"
(
	"ID"               uuid NOT NULL,
	"From"             Int      NULL,
	"To"               Int      NULL,
	"InstanceResultID" uuid     NULL,

	CONSTRAINT "PK_InstanceResultArea" PRIMARY KEY ("ID")
);

CREATE TABLE "InstanceRule"
(
	"ID"              uuid        NOT NULL,
	"ProcessID"       uuid        NOT NULL,
	"ProcessName"     text            NULL,
	"RuleTypeName"    text            NULL,
	"EntityTypeNames" text            NULL,
	"RuleConfigId"    uuid            NULL,
	"Start"           TimeStampTZ     NULL,
	"Status"          text            NULL,
	"Rating"          Float           NULL,
	"Duration"        text            NULL,
	"Message"         text            NULL,
	"Error"           text            NULL,
	"Trace"           text            NULL,

	CONSTRAINT "PK_InstanceRule" PRIMARY KEY ("ID")
);

CREATE TABLE "LicenseCheckInfo"
(
	"ID"            uuid      NOT NULL,
	"LastCheckDate" TimeStamp NOT NULL,
	"HasLicense"    Boolean   NOT NULL,

	CONSTRAINT "PK_LicenseCheckInfo" PRIMARY KEY ("ID")
);

CREATE TABLE "MigrationMetaHistory"
(
	"ID"            uuid   NOT NULL,
	"Type"          text   NOT NULL,
	"ActionType"    text   NOT NULL,
	"RuleFullName"  text   NOT NULL,
	"SourceName"    text       NULL,
	"Version"       BigInt NOT NULL,
	"ColumnName"    text   NOT NULL,
	"DbType"        Int    NOT NULL,
	"DefaultValue"  text       NULL,
	"OldColumnName" text       NULL,

	CONSTRAINT "PK_MigrationMetaHistory" PRIMARY KEY ("ID")
);

CREATE TABLE "Object"
(
	"ID"       uuid NOT NULL,
	"ParentID" uuid     NULL,
	"TypeID"   uuid NOT NULL,

	CONSTRAINT "PK_Object" PRIMARY KEY ("ID")
);

CREATE TABLE "ObjectValue"
(
	"ID"         uuid NOT NULL,
	"ObjectID"   uuid NOT NULL,
	"PropertyID" uuid NOT NULL,
	"Value"      text     NULL,

	CONSTRAINT "PK_ObjectValue" PRIMARY KEY ("ID")
);

CREATE TABLE "PlatformConfig"
(
	"ID"         uuid NOT NULL,
	"SDKVersion" text     NULL,

	CONSTRAINT "PK_PlatformConfig" PRIMARY KEY ("ID")
);

CREATE TABLE "PostProcessing"
(
	"ID"         uuid NOT NULL,
	"Name"       varchar(200)     NULL,
	"TypeID"     uuid     NULL,
	"RuleFileID" uuid     NULL,

	CONSTRAINT "PK_PostProcessing" PRIMARY KEY ("ID")
);

CREATE TABLE "Problem"
(
	"ID"               uuid        NOT NULL,
	"Name"             varchar(200)        NOT NULL,
	"Code"             varchar(200)            NULL,
	"RaitingYes"       Int         NOT NULL,
	"RaitingResetDate" TimeStampTZ NOT NULL,
	"RaitingManual"    Int         NOT NULL,
	"Description"      varchar(200)            NULL,
	"IsHidden"         Boolean     NOT NULL,
	"Priority"         Int             NULL,

	CONSTRAINT "PK_Problem" PRIMARY KEY ("ID")
);

CREATE TABLE "Process"
(
	"ID"                 uuid    NOT NULL,
	"Name"               varchar(200)        NULL,
	"Code"               varchar(200)        NULL,
	"Description"        varchar(200)        NULL,
	"DisableAutoOffRule" Boolean     NULL,
	"NeedWorkersCount"   Int         NULL,
	"Statement"          text        NULL,
	"Status"             text        NULL,
	"PostProcessingID"   uuid        NULL,

	CONSTRAINT "PK_Process" PRIMARY KEY ("ID")
);

CREATE TABLE "Property"
(
	"ID"             uuid    NOT NULL,
	"Name"           varchar(200)    NOT NULL,
	"TypeID"         uuid    NOT NULL,
	"DisplayName"    varchar(200)    NOT NULL,
	"TypeName"       varchar(200)        NULL,
	"IsEnum"         Boolean     NULL,
	"IsList"         Boolean     NULL,
	"PropertyTypeID" uuid        NULL,

	CONSTRAINT "PK_Property" PRIMARY KEY ("ID")
);

CREATE TABLE "Raiting"
(
	"ID"             uuid        NOT NULL,
	"Expert"         varchar(400)        NOT NULL,
	"Aspect"         varchar(400)        NOT NULL,
	"Path"           varchar(400)        NOT NULL,
	"SourceID"       uuid            NULL,
	"Comment"        text        NOT NULL,
	"Url"            varchar(500)        NOT NULL,
	"ExpertFullName" varchar(500)        NOT NULL,
	"Value"          Int         NOT NULL,
	"AnnotationID"   uuid        NOT NULL,
	"Create"         TimeStampTZ NOT NULL,

	CONSTRAINT "PK_Raiting" PRIMARY KEY ("ID")
);

CREATE TABLE "Rule"
(
	"ID"               uuid   NOT NULL,
	"Name"             varchar(200)   NOT NULL,
	"RuleTypeID"       uuid   NOT NULL,
	"ConfigTypeID"     uuid   NOT NULL,
	"RuleFileID"       uuid       NULL,
	"Status"           text       NULL,
	"Version"          text       NULL,
	"SDKVersion"       text       NULL,
	"MigrationVersion" BigInt     NULL,

	CONSTRAINT "PK_Rule" PRIMARY KEY ("ID")
);

CREATE TABLE "RuleConfig"
(
	"ID"                     uuid        NOT NULL,
	"RuleID"                 uuid        NOT NULL,
	"ProcessID"              uuid        NOT NULL,
	"Data"                   bytea           NULL,
	"Config"                 text            NULL,
	"LastMigrationVersion"   BigInt          NULL,
	"RaitingLimit"           Int         NOT NULL,
	"RaitingPercentNegative" Int         NOT NULL,
	"RaitingResetDate"       TimeStampTZ NOT NULL,
	"Documentory"            text            NULL,
	"ObjectID"               uuid            NULL,
	"Status"                 text            NULL,
	"UserConfigID"           uuid            NULL,
	"Filters"                text            NULL,

	CONSTRAINT "PK_RuleConfig" PRIMARY KEY ("ID")
);

CREATE TABLE "RuleConfigEntityType"
(
	"ID"               uuid NOT NULL,
	"Name"             text     NULL,
	"RuleConfigID"     uuid NOT NULL,
	"ProblemID"        uuid     NULL,
	"RuleEntityTypeID" uuid NOT NULL,
	"NPA"              text     NULL,

	CONSTRAINT "PK_RuleConfigEntityType" PRIMARY KEY ("ID")
);

CREATE TABLE "RuleConfigEntityTypeNPA"
(
	"ID"                     uuid    NOT NULL,
	"RuleConfigEntityTypeID" uuid    NOT NULL,
	"Text"                   text        NULL,
	"DocumentoryUrl"         text        NULL,
	"IsLinked"               Boolean NOT NULL,

	CONSTRAINT "PK_RuleConfigEntityTypeNPA" PRIMARY KEY ("ID")
);

CREATE TABLE "RuleConfigEntityTypeNPAEntities"
(
	"ID"                        uuid    NOT NULL,
	"RuleConfigEntityTypeNPAID" uuid    NOT NULL,
	"Url"                       text        NULL,
	"Typ"                       text        NULL,
	"DocId"                     Int         NULL,
	"Kind"                      text        NULL,
	"TypeName"                  text        NULL,
	"IsLaw"                     Boolean NOT NULL,
	"Number"                    text        NULL,
	"CaseNumber"                text        NULL,
	"Name"                      text        NULL,
	"TypeReferent"              text        NULL,
	"Clause"                    text        NULL,
	"Part"                      text        NULL,
	"DocPart"                   text        NULL,
	"Section"                   text        NULL,
	"SubSection"                text        NULL,
	"Appendix"                  text        NULL,
	"Chapter"                   text        NULL,
	"Paragraph"                 text        NULL,
	"SubParagraph"              text        NULL,
	"Item"                      text        NULL,
	"LocalTyp"                  text        NULL,
	"SubItem"                   text        NULL,
	"Indention"                 text        NULL,
	"SubIndention"              text        NULL,
	"Preamble"                  text        NULL,
	"Notice"                    text        NULL,
	"Page"                      text        NULL,
	"Subprogram"                text        NULL,
	"Addagree"                  text        NULL,

	CONSTRAINT "PK_RuleConfigEntityTypeNPAEntities" PRIMARY KEY ("ID")
);

CREATE TABLE "RuleConfigEntityTypeNPAHistory"
(
	"ID"                        uuid        NOT NULL,
	"RuleConfigEntityTypeNPAID" uuid        NOT NULL,
	"Text"                      text            NULL,
	"CreateDate"                TimeStampTZ NOT NULL,

	CONSTRAINT "PK_RuleConfigEntityTypeNPAHistory" PRIMARY KEY ("ID")
);

CREATE TABLE "RuleConfigEntityTypeRaiting"
(
	"ID"               uuid NOT NULL,
	"RaitingAccept"    Int  NOT NULL,
	"RaitingNotAccept" Int  NOT NULL,
	"WorkMode"         text NOT NULL,

	CONSTRAINT "PK_RuleConfigEntityTypeRaiting" PRIMARY KEY ("ID")
);

CREATE TABLE "RuleEntityType"
(
	"ID"             uuid NOT NULL,
	"EntityTypeName" text NOT NULL,
	"RuleID"         uuid NOT NULL,
	"EntityTypeID"   uuid     NULL,

	CONSTRAINT "PK_RuleEntityType" PRIMARY KEY ("ID")
);

CREATE TABLE "RuleFile"
(
	"ID"       uuid        NOT NULL,
	"FileName" text        NOT NULL,
	"Create"   TimeStampTZ NOT NULL,

	CONSTRAINT "PK_RuleFile" PRIMARY KEY ("ID")
);

CREATE TABLE "RuleStatistics"
(
	"ID"              uuid        NOT NULL,
	"ProcessID"       uuid        NOT NULL,
	"ProcessName"     text            NULL,
	"RuleType"        text            NULL,
	"EntityType"      text            NULL,
	"RuleConfigId"    uuid            NULL,
	"Status"          text            NULL,
	"BeginChar"       Int             NULL,
	"EndChar"         Int             NULL,
	"Text"            text            NULL,
	"FileName"        text        NOT NULL,
	"DateTimeCreated" TimeStampTZ NOT NULL,
	"Rating"          Float           NULL,

	CONSTRAINT "PK_RuleStatistics" PRIMARY KEY ("ID")
);

CREATE TABLE "SDKFile"
(
	"ID"               uuid      NOT NULL,
	"FileName"         text      NOT NULL,
	"OriginalFileName" text      NOT NULL,
	"UploadDate"       TimeStamp NOT NULL,
	"Version"          text      NOT NULL,

	CONSTRAINT "PK_SDKFile" PRIMARY KEY ("ID")
);

CREATE TABLE "Source"
(
	"ID"                     uuid        NOT NULL,
	"Name"                   varchar(200)        NOT NULL,
	"Description"            text            NULL,
	"RaitingLimit"           Int             NULL,
	"EnableChange"           Boolean         NULL,
	"RaitingResetDate"       TimeStampTZ NOT NULL,
	"RaitingPercentNegative" Int         NOT NULL,
	"RaitingOk"              Int         NOT NULL,
	"RaitingOff"             Int         NOT NULL,
	"RaitingManyNegative"    Int         NOT NULL,
	"RaitingStop"            Int         NOT NULL,
	"ObjectID"               uuid        NOT NULL,
	"VisibleToExpert"        Boolean         NULL,
	"Status"                 text            NULL,

	CONSTRAINT "PK_Source" PRIMARY KEY ("ID")
);

CREATE TABLE "SourceItemRaiting"
(
	"ID"               uuid    NOT NULL,
	"SourceID"         uuid    NOT NULL,
	"ItemID"           uuid    NOT NULL,
	"RaitingAccept"    Int         NULL,
	"RaitingNotAccept" Int         NULL,
	"WorkMode"         text        NULL,
	"IsNorm"           Boolean     NULL,

	CONSTRAINT "PK_SourceItemRaiting" PRIMARY KEY ("ID")
);

CREATE TABLE "Type"
(
	"ID"             uuid    NOT NULL,
	"Name"           varchar(200)    NOT NULL,
	"FullName"       varchar(200)    NOT NULL,
	"PKType"         varchar(200)        NULL,
	"ExtendedEditor" Boolean     NULL,
	"EnumItems"      text        NULL,

	CONSTRAINT "PK_Type" PRIMARY KEY ("ID")
);

CREATE TABLE "UserConfig"
(
	"ID"          uuid  NOT NULL,
	"Code"        text      NULL,
	"Status"      text      NULL,
	"Data"        bytea NOT NULL,
	"InfoMessage" text      NULL,

	CONSTRAINT "PK_UserConfig" PRIMARY KEY ("ID")
);

