-- Editrace tables of the core database: the journal of tracking switches and the archivings of each base.
IF OBJECT_ID(N'[dbo].[H_JOURNAL]', N'U') IS NULL
    CREATE TABLE [dbo].[H_JOURNAL] ([ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [USER_ID] nvarchar(128) NULL, [BASE_ID] int NULL,
        [JOURNAL_DATE] datetime NOT NULL, [JOURNAL_MESSAGE] nvarchar(255) NULL, [JOURNAL_STATUS] int NULL);
IF OBJECT_ID(N'[dbo].[H_ARCHIVE]', N'U') IS NULL
    CREATE TABLE [dbo].[H_ARCHIVE] ([ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [BASE_ID] int NOT NULL, [DATE_CREATION] datetime NOT NULL,
        [LIBELLE] nvarchar(255) NULL, [NOM_BASE] nvarchar(128) NULL, [NOM_BASE_ARCHIVE] nvarchar(128) NULL, [DATE_ARCHIVE_FROM] datetime NOT NULL,
        [DATE_ARCHIVE_TO] datetime NOT NULL, [EVENTHIST_DATA] int NOT NULL, [INFOSHIST_DATA] int NOT NULL);
