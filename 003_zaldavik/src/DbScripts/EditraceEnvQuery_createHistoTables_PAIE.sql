-- Editrace tables of a client database: the history the CC_Track triggers write (CC_EVENTHIST, and CC_INFOSHIST for
-- the Sage sessions), their archive copies and the error log. Kept when they exist.
IF OBJECT_ID(N'[dbo].[CC_EVENTHIST]', N'U') IS NULL
    CREATE TABLE [dbo].[CC_EVENTHIST] ([ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [TRIGGER_NAME] nvarchar(128) NULL, [TABLE_NAME] nvarchar(128) NULL, [OPERATION] nvarchar(10) NULL,
        [ROWS_COUNT] int NULL, [EVENT_DATE] datetime NOT NULL, [UTILISATEUR] nvarchar(128) NULL, [POSTE] nvarchar(128) NULL);
IF OBJECT_ID(N'[dbo].[CC_INFOSHIST]', N'U') IS NULL
    CREATE TABLE [dbo].[CC_INFOSHIST] ([ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [TRIGGER_NAME] nvarchar(128) NULL, [TABLE_NAME] nvarchar(128) NULL, [OPERATION] nvarchar(10) NULL,
        [ROWS_COUNT] int NULL, [EVENT_DATE] datetime NOT NULL, [UTILISATEUR] nvarchar(128) NULL, [POSTE] nvarchar(128) NULL);
IF OBJECT_ID(N'[dbo].[CC_EVENTHIST_ARCHIVE]', N'U') IS NULL
    CREATE TABLE [dbo].[CC_EVENTHIST_ARCHIVE] ([ID] int NOT NULL, [TRIGGER_NAME] nvarchar(128) NULL, [TABLE_NAME] nvarchar(128) NULL, [OPERATION] nvarchar(10) NULL,
        [ROWS_COUNT] int NULL, [EVENT_DATE] datetime NOT NULL, [UTILISATEUR] nvarchar(128) NULL, [POSTE] nvarchar(128) NULL);
IF OBJECT_ID(N'[dbo].[CC_INFOSHIST_ARCHIVE]', N'U') IS NULL
    CREATE TABLE [dbo].[CC_INFOSHIST_ARCHIVE] ([ID] int NOT NULL, [TRIGGER_NAME] nvarchar(128) NULL, [TABLE_NAME] nvarchar(128) NULL, [OPERATION] nvarchar(10) NULL,
        [ROWS_COUNT] int NULL, [EVENT_DATE] datetime NOT NULL, [UTILISATEUR] nvarchar(128) NULL, [POSTE] nvarchar(128) NULL);
IF OBJECT_ID(N'[dbo].[CC_ELOG]', N'U') IS NULL
    CREATE TABLE [dbo].[CC_ELOG] ([ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [ERROR_DATE] datetime NOT NULL, [TRIGGER_NAME] nvarchar(128) NULL,
        [ERROR_NUMBER] int NULL, [ERROR_SEVERITY] int NULL, [ERROR_LINE] int NULL, [ERROR_MESSAGE] nvarchar(4000) NULL, [UTILISATEUR] nvarchar(128) NULL,
        [OP_CBUSERNAME] nvarchar(128) NULL, [REACTIVATED_TRIGGER] bit NOT NULL DEFAULT 0, [IS_MAILED] bit NOT NULL DEFAULT 0);
